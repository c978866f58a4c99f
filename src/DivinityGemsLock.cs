/*
 * Collects divinity gems the player carries from altars and, once every divinity has been
 * delivered, opens a door and activates linked targets. Altar pickup events fill a carried list.
 * Touching the trigger moves the carried divinities into a turned-in set, updates each gem's
 * animator and raises onTurnGemsIn; the trigger is a proxy collider, or this object's own collider
 * when no proxy is assigned. When the set holds every value of ELightFallDivinity, Unlock takes
 * control from the player, points the camera at the door and plays the door animation. After
 * levelEndDelay seconds it activates lockTargets and raises onUnlocked. A death drops carried but
 * undelivered gems, while delivered ones stay in the set.
 */
using UnityEngine;
using UnityEngine.Playables;
using System.Collections.Generic;

public class DivinityGemsLock : MonoBehaviour
{
    [System.Serializable]
    public class GemData
    {
        public GameObject gem;
        public ELightFallDivinity divinity;

        private const string TURN_IN_ANIM_TRIGGER = "TurnIn";
        private const string TURNED_IN_ANIM_PARAM = "IsTurnedIn";
        
        /// <summary>
        /// Filled on the first access to cachedAnimator; if the lookup finds nothing it stays null,
        /// and the search repeats on every later access.
        /// </summary>
        private Animator anim;
        public Animator cachedAnimator
        {
            get
            {
                if (anim == null)
                    anim = gem.GetComponentInHierarchy<Animator>();
                return anim;
            }
        }

        /// <summary>
        /// Sets the turned-in bool to match the lock's set, but fires the turn-in trigger only on
        /// the change from not turned in to turned in, so a gem already shown as delivered does not
        /// replay its animation on later deliveries.
        /// </summary>
        public void RefreshAnimation(bool wasTurnedIn)
        {
            if (cachedAnimator != null)
            {
                if (wasTurnedIn && !cachedAnimator.GetBool(TURNED_IN_ANIM_PARAM))
                    cachedAnimator.SetTrigger(TURN_IN_ANIM_TRIGGER);

                cachedAnimator.SetBool(TURNED_IN_ANIM_PARAM, wasTurnedIn);
            }
        }

        /// <summary>
        /// Replays the turn-in trigger without changing the stored bool; does nothing for a gem not
        /// yet turned in or without an animator.
        /// </summary>
        public void PlayTurnInAnimationIfWasTurnedIn()
        {
            if (cachedAnimator != null && cachedAnimator.GetBool(TURNED_IN_ANIM_PARAM))
                cachedAnimator.SetTrigger(TURN_IN_ANIM_TRIGGER);
        }
    }

    /// <summary>
    /// Every enum value; WereAllGemsTurnedIn requires each of them, whatever the gems array holds.
    /// </summary>
    public static readonly ELightFallDivinity[] DIVINITIES = (ELightFallDivinity[])System.Enum.GetValues(typeof(ELightFallDivinity));
    public static event System.Action<DivinityGemsLock, int> onTurnGemsIn;
    public static event System.Action<DivinityGemsLock> onUnlocked;
    
    public GemData[] gems = new GemData[5];
    public AbstractActivable[] lockTargets = new AbstractActivable[0];

    public CollisionProxy trigger;
    public Animator centralDoorAnimator;
    public Camera2D.Actor doorActor;

    public float levelEndDelay = 2f;
    public string animToPlayAtEnd = "SylveonPortail_ON";

    public PlayAudioParams sfxOnComplete = new PlayAudioParams();

    /// <summary>
    /// Altars picked up since the last delivery or death; entries may repeat a divinity that is
    /// already turned in.
    /// </summary>
    private List<DivinityGemAltar> gemsBeingCarried;
    private HashSet<ELightFallDivinity> turnedInGems;

    /// <summary>
    /// True only when no proxy trigger is assigned, so player entries reach HandleTriggerEnter
    /// through one path, either the proxy event or this object's own OnTriggerEnter2D.
    /// </summary>
    private bool checkCollisions;

    private TimerWrapper endTimer;

    /// <summary>
    /// Static so other code can query completion; each lock's Awake resets it to false.
    /// </summary>
    public static bool wasDone { get; private set; }

    //---------------------------------------------------------------------
    // Initialization/Finalization
    //---------------------------------------------------------------------
    private void Awake()
    {
        gemsBeingCarried = new List<DivinityGemAltar>();
        turnedInGems = new HashSet<ELightFallDivinity>();

        wasDone = false;
    }

    private void Start()
    {
        DivinityGemAltar.onGemPickedUp += OnPickUpGem;
        Singletons.noxState.onDeath += ResetOnDeath;

        if (trigger != null)
        {
            checkCollisions = false;
            trigger.onTriggerEnter2D += HandleTriggerEnter;
        }
        else
        {
            checkCollisions = true;
        }
    }

    private void OnDestroy()
    {
        // Undoes the PreventControl call made in Unlock; it runs even when Unlock never happened.
        Singletons.noxController.RestoreControl(PreventNoxControlSource.A3L04_Conclusion);

        if (endTimer != null)
        {
            endTimer.SafeCancel();
        }
        
        DivinityGemAltar.onGemPickedUp -= OnPickUpGem;

        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= ResetOnDeath;
        }

        if (trigger != null)
        {
            trigger.onTriggerEnter2D -= HandleTriggerEnter;
        }
    }

    //---------------------------------------------------------------------
    // Callbacks
    //---------------------------------------------------------------------
    private void ResetOnDeath()
    {
        gemsBeingCarried.Clear();
    }

    private void OnPickUpGem(DivinityGemAltar gem)
    {
        gemsBeingCarried.Add(gem);
    }

    private void OnTriggerEnter2D(Collider2D col)
    {
        if (checkCollisions)
            HandleTriggerEnter(col);
    }

    private void HandleTriggerEnter(Collider2D col)
    {
        if (col.CompareTag("Player"))
            TurnInGemsBeingCarried();
    }

    //---------------------------------------------------------------------
    // Gem and Unlock logic
    //---------------------------------------------------------------------
    private void TurnInGemsBeingCarried()
    {
        // Ignores deliveries once the unlock sequence has begun.
        if (wasDone)
            return;
        
        int turnedInCount = 0;
        for (int gemIndex = 0; gemIndex < gemsBeingCarried.Count; gemIndex++)
        {
            // HashSet.Add returns false for a divinity already present, so only new divinities
            // count: carrying two altars whose divinity is already in the set plus one new one
            // gives turnedInCount 1.
            if (turnedInGems.Add(gemsBeingCarried[gemIndex].divinity))
                ++turnedInCount;
        }

        // Cleared even when nothing new was added, so the same carried altar is not counted again
        // on the next entry.
        gemsBeingCarried.Clear();

        if (turnedInCount > 0)
            Singletons.audio.PlaySound("DivinityGem_TurnIn");

        for (int gemDataIndex = 0; gemDataIndex < gems.Length; gemDataIndex++)
            gems[gemDataIndex].RefreshAnimation(turnedInGems.Contains(gems[gemDataIndex].divinity));
        
        // Raised on every player entry, including when the count is 0.
        onTurnGemsIn.SafeInvoke(this, turnedInCount);

        if (WereAllGemsTurnedIn())
            Unlock();
    }

    /// <summary>
    /// Checks against the full enum, so a divinity that has no entry in gems still blocks the
    /// unlock.
    /// </summary>
    private bool WereAllGemsTurnedIn()
    {
        for (int divinityIndex = 0; divinityIndex < DIVINITIES.Length; divinityIndex++)
        {
            if (!turnedInGems.Contains(DIVINITIES[divinityIndex]))
                return false;
        }
        return true;
    }

    public void Unlock()
    {
        // Unlock is public and can be called directly; the static flag turns any second call into
        // a no-op.
        if (wasDone)
            return;
        wasDone = true;

        // bloqueo los controles 
        Singletons.noxController.PreventControl(PreventNoxControlSource.A3L04_Conclusion);
        Singletons.camera2d.SetMainActor(doorActor, 15f);

        // hago la animación de la puerta
        centralDoorAnimator.Play(animToPlayAtEnd, 0, 0);
        sfxOnComplete.PlayFromStart();

        endTimer = new TimerWrapper();
        // After levelEndDelay seconds (2 by default) OnAnimComplete activates the targets;
        // OnDestroy cancels the timer if the object is destroyed first.
        endTimer.StartAutoTimer(levelEndDelay, OnAnimComplete, /*autoRelease:*/true, GameUpdate.ETimerType.Time);
    }

    private void OnAnimComplete()
    {
        // desbloqueo todos los desbloqueables que están asociados a este lock 
        for (int targetIndex = 0; targetIndex < lockTargets.Length; targetIndex++)
        {
            // Null entries in lockTargets are skipped.
            if (lockTargets[targetIndex] != null)
                lockTargets[targetIndex].Activate();
        }

        onUnlocked.SafeInvoke(this);
    }
}
