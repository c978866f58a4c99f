/*
 * Ends a level on an elevator platform. The first player contact with the end trigger enables the
 * side colliders and, outside speed runs, locks control, walks Nox to the platform's anchor and
 * starts narration two seconds later. When an outro starts, Finish clears the state and waits for
 * the next black fade-in to deactivate the elevator.
 */
using UnityEngine;

public class A1L02_ElevatorPlatformEnd : MoveInDirection
{
    /// <summary>
    /// Static, so all instances share it; Finish and OnDestroy reset it so a reloaded scene can
    /// trigger again.
    /// </summary>
    private static bool wasStarted = false;

    public Transform leftCollider;
    public Transform rightCollider;

    public Elevator elevator;
    public CollisionProxy endProxy;

    TimerWrapper narrationTimer;

    void Awake()
    {
        narrationTimer = new TimerWrapper();
    }

    protected override void Start ()
    {
        base.Start();
        leftCollider.gameObject.SetActive(false);
        rightCollider.gameObject.SetActive(false);

        endProxy.onTriggerEnter2D += OnEndTriggerEnter;
    }

    void OnDestroy()
    {
        wasStarted = false;
        narrationTimer.SafeCancel();
        // Control is handed back on destruction whether or not PreventControl was ever called.
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Elevator);

        if(endProxy != null)
        {
            endProxy.onTriggerEnter2D -= OnEndTriggerEnter;
        }
        LoadLevelOnContact.onOutroStart -= OnSequenceDone;
        BlackFade.onFadedIn -= DeactivateElevator;
   }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
    }

    void Skip()
    {
        Singletons.voiceOverPlayer.StopCurrentSequence();
        NextLevel();
    }

    void OnEndTriggerEnter(Collider2D col)
    {
        if(!enabled) return;
        if(wasStarted) return;
        if(!col.CompareTag("Player")) return;
        wasStarted = true;

        leftCollider.gameObject.SetActive(true);
        rightCollider.gameObject.SetActive(true);

        // In speed runs control is kept, and there is no narration or outro subscription.
        if(Singletons.gameMode.isSpeedRun)
            return;

        Singletons.noxController.PreventControl(PreventNoxControlSource.Elevator);
        Singletons.noxController.ReachX(transform.Find("PlayerAnchor").position.x);

        narrationTimer.StartAutoTimer(2, StartNarration);
        LoadLevelOnContact.onOutroStart += OnSequenceDone;
    }

    void StartNarration()
    {
        Singletons.voiceOverPlayer.PlaySequence("Sequence15");
    }

    void OnSequenceDone(OutroPlayer obj)
    {
        Finish();
    }

    void NextLevel()
    {
        Finish();

        LoadLevelOnContact loadContact = FindObjectOfType<LoadLevelOnContact>();
        if (loadContact != null)
        {
            loadContact.ChangeLevel();
        }
        else
        {
            Singletons.levelManager.LoadNextLevel(new LoadLevelInfo(ELevel.A1L03));
        }
    }

    void Finish()
    {
        // The elevator is deactivated only at the next fade-in, and the handler unsubscribes
        // itself so it runs once.
        BlackFade.onFadedIn += DeactivateElevator;

        wasStarted = false;
        narrationTimer.SafeCancel();
        LoadLevelOnContact.onOutroStart -= OnSequenceDone;
 
    }

    void DeactivateElevator()
    {
        BlackFade.onFadedIn -= DeactivateElevator;
        elevator.Deactivate();
    }
}
