/*
 * Shows the current level's collectibles at fixed spots and, on a stone marked as the level end,
 * runs the outro and loads the next level. Start reads the level's collectible list from
 * StoryData, builds one display per collectible, and subscribes to the static unlock event and the
 * death-teleport event. An unlock either replays the matching display or rebuilds the displays.
 * The end of the level is started by the breakable's interact event, by the player entering the
 * trigger, or by ForceTrigger; it unhooks those listeners, can block control, pauses the timer,
 * optionally waits for an animation, then restores control and fires the level loader.
 */
using UnityEngine;
using System.Collections.Generic;

public class StryxStone : MonoBehaviour
{
    public GameObject orbCollectiblePrefab;
    public GameObject kamloopCollectiblePrefab;

    [Header("End Stone")]
    public bool isLevelEndStone;
    public BreakOnSpin endBreakable;
    public CollisionProxy endTrigger;
    public AnimateOnActivation animBeforeOutro;
    public LoadLevelOnContact levelEnd;

    private LightFallRect bounds;
    private ELevel level;
    /// <summary>
    /// Filled in Start; RefreshCollectibles iterates it, so that public method must only run after
    /// Start.
    /// </summary>
    private List<StoryData.CollectibleData> collectibles;
    /// <summary>
    /// Index i of each display list matches index i of the spot list of the same type.
    /// </summary>
    private List<CollectibleLevelDisplay> orbCollectibles;
    private List<CollectibleLevelDisplay> kamloopsCollectibles;
    private bool isVisibleOnScreen;

    [Header("Collectibles")]
    public List<Transform> orbCollectibleSpots = new List<Transform>();
    public List<Transform> kamloopsCollectibleSpots = new List<Transform>();
    /// <summary>
    /// When true, the outro blocks player control until LoadNextLevel restores it.
    /// </summary>
    public bool disableControl = true;

    private void Awake()
    {
        // Created before Start so that RefreshCollectibles, first called from Start, can append to
        // them.
        orbCollectibles = new List<CollectibleLevelDisplay>();
        kamloopsCollectibles = new List<CollectibleLevelDisplay>();
    }

    private void Start()
    {
        level = Singletons.levelManager.currentLevel;
        // Must run before RefreshCollectibles, which reads the list this fills.
        StoryData.GetCollectibles(level, ref collectibles);
        RefreshCollectibles();

        // Only an end stone hooks the end triggers; OnDestroy still unhooks them for every stone,
        // which does nothing when no handler was added.
        if (isLevelEndStone && endBreakable != null)
        {
            endBreakable.onInteract += TriggerEndOfLevel;
        }
        if (isLevelEndStone && endTrigger != null)
        {
            endTrigger.onTriggerEnter2D += TriggerEndOfLevel;
        }

        // The event is static, so the matching removal in OnDestroy is what stops a destroyed
        // stone from receiving unlocks.
        Collectible.onUnlocked += UnlockCollectible;
        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    private void OnDestroy()
    {
        // False only unhooks the end listeners and leaves the end objects as they are.
        UnregisterLevelEndListeners(false);
        if (animBeforeOutro != null)
        {
            animBeforeOutro.onAnimationDone -= LoadNextLevel;
        }
        Collectible.onUnlocked -= UnlockCollectible;
        // noxState can be null by the time this stone is destroyed, hence the check before
        // unhooking.
        if (Singletons.noxState != null)
        {
            Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        }
    }

    private void ResetOnDeath()
    {
        // Only a Hard speedrun resets the displays on death, calling RefreshAnim(false) on every
        // orb and kamloops display.
        if (Singletons.gameMode.isSpeedRun && Singletons.gameMode.difficulty == EDifficulty.Hard)
        {
            for (int i = 0; i < orbCollectibles.Count; i++)
            {
                orbCollectibles[i].RefreshAnim(false);
            }
            for (int i = 0; i < kamloopsCollectibles.Count; i++)
            {
                kamloopsCollectibles[i].RefreshAnim(false);
            }
        }
    }

    private void ActivateUnlockedCollectibles(Collider2D col)
    {
        // Collider overload: only the player tag activates the unlocked displays.
        if (col.CompareTag("Player"))
        {
            ActivateUnlockedCollectibles();
        }
    }

    public void ActivateUnlockedCollectibles()
    {
        for (int i = 0; i < orbCollectibles.Count; i++)
        {
            orbCollectibles[i].PlayActivationAnimIfUnlocked();
        }
        for (int i = 0; i < kamloopsCollectibles.Count; i++)
        {
            kamloopsCollectibles[i].PlayActivationAnimIfUnlocked();
        }
    }

    private void UnlockCollectible(Collectible obj)
    {
        List<CollectibleLevelDisplay> displays;
        // Same type split as RefreshCollectibles: Lore goes to the orb displays, and SimplePickUp
        // or any other type goes to the kamloops displays.
        switch (obj.info.type)
        {
            case ECollectibleType.Lore:
                displays = orbCollectibles;
                break;
            case ECollectibleType.SimplePickUp:
            default:
                displays = kamloopsCollectibles;
                break;
        }

        int index = displays.FindIndex(ci => ci.id == obj.info.id);
        if (index >= 0)
        {
            displays[index].RefreshAnim(true);
        }
        else
        {
            RefreshCollectibles();
        }
    }

    /// <summary>
    /// Walks the collectibles in order, numbering each type separately: for [Lore a, SimplePickUp
    /// b, Lore c], a gets orb index 0, b kamloops index 0, c orb index 1. Entries beyond their
    /// type's spot count are skipped, missing displays are spawned at their spot, and an existing
    /// display with a different id is relabelled. A second call with unchanged ids spawns nothing.
    /// </summary>
    public void RefreshCollectibles()
    {
        int orbIndex = -1;
        int kamloopsIndex = -1;
        for (int i = 0; i < collectibles.Count; i++)
        {
            GameObject prefab;
            List<Transform> spots;
            List<CollectibleLevelDisplay> displays;
            int index;
            switch (collectibles[i].type)
            {
                case ECollectibleType.Lore:
                    prefab = orbCollectiblePrefab;
                    spots = orbCollectibleSpots;
                    displays = orbCollectibles;
                    // The pre-increment makes the first entry of each type use index 0.
                    index = ++orbIndex;
                    break;
                case ECollectibleType.SimplePickUp:
                default:
                    prefab = kamloopCollectiblePrefab;
                    spots = kamloopsCollectibleSpots;
                    displays = kamloopsCollectibles;
                    index = ++kamloopsIndex;
                    break;
            }

            if (index >= spots.Count)
            {
                continue;
            }

            if (index >= displays.Count)
            {
                // With no prefab nothing is spawned, so the list stays short and every later entry
                // of this type also arrives here.
                if (prefab == null)
                {
                    continue;
                }
                Transform spot = spots[index];
                // Parented to its spot, so the spawned object moves with the spot's transform.
                displays.Add(new CollectibleLevelDisplay(collectibles[i].id, Instantiate<GameObject>(prefab, spot.position, spot.rotation, spot), true));
            }
            else if (displays[index].id != collectibles[i].id)
            {
                CollectibleLevelDisplay previous = displays[index];
                // Reuses the already spawned object and swaps only the id, so no new instance is
                // created.
                displays[index] = new CollectibleLevelDisplay(collectibles[i].id, previous.obj, true);
            }
        }
    }

    public void ForceTrigger()
    {
        PlayAnimAndLoadNextLevel();
    }

    private void TriggerEndOfLevel(BreakOnSpin obj)
    {
        PlayAnimAndLoadNextLevel();
    }

    private void TriggerEndOfLevel(Collider2D col)
    {
        if (col.CompareTag("Player"))
        {
            PlayAnimAndLoadNextLevel();
        }
    }

    private void PlayAnimAndLoadNextLevel()
    {
        // Unhooking first keeps the other end source from starting the outro a second time; a
        // stone not marked as the end just unhooks and stops.
        UnregisterLevelEndListeners(isLevelEndStone);
        if (!isLevelEndStone)
        {
            return;
        }

        if (disableControl)
        {
            Singletons.noxController.PreventControl(PreventNoxControlSource.LevelOutro);
        }
        // The timer stops here, before any outro animation plays.
        Singletons.gameMode.PauseTimer();

        if (animBeforeOutro != null)
        {
            // LoadNextLevel runs when the animation reports done; OnDestroy removes this handler.
            animBeforeOutro.onAnimationDone += LoadNextLevel;
            animBeforeOutro.Activate();
        }
        else
        {
            LoadNextLevel();
        }
    }

    private void LoadNextLevel()
    {
        // Restores control for the LevelOutro source even when disableControl was false, then
        // fires the loader only if one is set.
        Singletons.noxController.RestoreControl(PreventNoxControlSource.LevelOutro, false);
        if (levelEnd != null)
        {
            levelEnd.ForceTrigger();
        }
    }

    /// <summary>
    /// Removing a handler that was never added does nothing in C#, so this can run for stones not
    /// marked as the end and can run more than once.
    /// </summary>
    private void UnregisterLevelEndListeners(bool deactivate)
    {
        if (endBreakable != null)
        {
            endBreakable.onInteract -= TriggerEndOfLevel;
            if (deactivate)
            {
                endBreakable.Deactivate();
            }
        }
        if (endTrigger != null)
        {
            endTrigger.onTriggerEnter2D -= TriggerEndOfLevel;
            if (deactivate)
            {
                endTrigger.gameObject.SetActive(false);
            }
        }
    }
}
