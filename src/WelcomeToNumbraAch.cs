/*
 * Unlocks WelcomeToNumbra when Nox dies, keeping an onDeath handler attached to the current Nox
 * state across level loads.
 */
using TelmeTra;
using UnityEngine;

public class WelcomeToNumbraAch : BaseAchievement {

    public WelcomeToNumbraAch() : base(EAchievement.WelcomeToNumbra) { }

    protected override void RegisterToEvents_Internal() {
        Singletons.levelManager.onLevelLoaded += OnLoadLevel;
        // Also called directly, so a Nox state that exists at registration is hooked before any
        // load.
        OnLoadLevel();
    }

    protected override void UnregisterFromEvents_Internal() {
        if (Singletons.noxState != null)
            Singletons.noxState.onDeath -= OnNoxDeath;
        if (Singletons.levelManager != null) {
            Singletons.levelManager.onLevelLoaded -= OnLoadLevel;
        }
    }

    private void OnLoadLevel() {
        if (Singletons.noxState != null) {
            // Removing before adding keeps a single subscription when this runs again on each
            // level load.
            Singletons.noxState.onDeath -= OnNoxDeath;
            Singletons.noxState.onDeath += OnNoxDeath;
        }
    }

    private void OnNoxDeath() {
        Unlock(CrossPlatformUser.MainUser, true);
    }

}
