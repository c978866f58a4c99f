/*
 * Serves as the base for a boss scenario that plays an intro and is undone on a death teleport.
 * StartScenario runs once until reset: it blocks control, shows the boss vignette, places the
 * camera and asks the boss animator to taunt. When the taunt finishes, the camera starts moving,
 * the vignette hides and control returns. A death teleport undoes this only for the main scenario,
 * or for any scenario on Hard difficulty.
 */
using TelmeTra.DebugHelpers;
using UnityEngine;
using UnityEngine.Events;

using FSM;

public abstract class FinalBossAbstractScenario : MonoBehaviour {

    public FinalBossAnimController bossAnim;

    public FinalBossCameraAnimator camAnim;

    protected int sectionId = -1;

    protected bool isStarted;

    private BossVignette vignetteMenu;
    /// <summary>
    /// Kept across resets, so only the first StartScenario plays the full taunt.
    /// </summary>
    private bool didTaunt;

    [HideInInspector]
    public bool isMainScenario;

    /// <summary>
    /// State hash handed to bossAnim.DoReset; it is 0 unless a derived class sets it.
    /// </summary>
    protected int HASH_ANIM_BOSS_RESET;

    virtual protected void Start() {

        Singletons.noxState.onDeathTeleport += ResetOnDeath;
    }

    virtual protected void OnDestroy() {
        Singletons.noxState.onDeathTeleport -= ResetOnDeath;
        if (vignetteMenu != null)
        {
            Singletons.menu.HideMenu(vignetteMenu);
        }
    }

    protected void SetAsMainScenario() {
        Debug.Log(name + " is now main scenario");
        isMainScenario = true;
    }

    virtual protected void Complete() {
        Debug.Log(name + " is now completed and no longer the main scenario");
        isMainScenario = false;
    }

    virtual protected void ResetOnDeath() {
        if (!isMainScenario && Singletons.gameMode.difficulty != EDifficulty.Hard) {
            return;
        }
        Debug.Log("Reseting " + name);
        // Clearing isStarted lets StartScenario run again after the reset.
        isStarted = false;
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Act4BossIntro, false);
        if (vignetteMenu != null)
        {
            vignetteMenu.Hide();
        }
        bossAnim.DoReset(HASH_ANIM_BOSS_RESET);
        camAnim.DoReset();
    }

    virtual public void StartScenario() { 
        if (isStarted) {
            return;
        }
        Debug.Log("Starting scenario " + name);
        isStarted = true;

        Singletons.noxController.PreventControl(PreventNoxControlSource.Act4BossIntro);

        // Assigned before DoTaunt because a skipped taunt calls OnBossTauntFinished synchronously,
        // and that method hides this menu.
        vignetteMenu = (BossVignette)Singletons.menu.ShowMenu( EMenu.BossVignette );
        vignetteMenu.Show();

        camAnim.MoveCamToStartPos();

        // The taunt can be skipped once it has played before, or in speed runs.
        bossAnim.DoTaunt( sectionId, didTaunt || Singletons.gameMode.isSpeedRun, OnBossTauntFinished );
        didTaunt = true;
    }

    virtual protected void OnBossTauntFinished() {
        Debug.Log("Taunt finished");
        camAnim.StartMove();
        vignetteMenu.Hide();
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Act4BossIntro, false);
    }
}
