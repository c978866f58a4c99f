/*
 * Plays at most one vibration scenario at a time, on the last active controller of input player 0,
 * and chooses between requests by priority. A scenario is loaded from Resources by path on first
 * request, followed to the end of its otherScenario chain, and cached under the requested path.
 * The constructor subscribes to the game update and level-end events: each frame hands the delta
 * time to the active scenario, and level end stops it. The active slot and priority are cleared
 * only by the onStopped callback handed to Play, not by Stop itself.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;

public class JoystickVibrationManager
{
	const string BASE_SWITCH_PATH = "JoystickVibration/Switch/AudioFiles/";

	JoystickVibrationScenario activeScenario = null;
	int activePriority = -1;

	Dictionary<string, JoystickVibrationScenario> cachedScenarios;

	public JoystickVibrationManager()
	{
		cachedScenarios = new Dictionary<string, JoystickVibrationScenario>();

		Singletons.gameUpdate.onUpdate += OnUpdate;
		LevelManager.onReachedLevelEnd += OnLevelEnd;
	}
	~JoystickVibrationManager()
	{
		Singletons.gameUpdate.onUpdate -= OnUpdate;
		LevelManager.onReachedLevelEnd -= OnLevelEnd;
	}

	public void Play(EJoystickVibrationScenario eScenario, int priority = -1)
	{
		var scenario = FindScenario(eScenario);
		PlayScenario(scenario, priority);
	}
	void PlayScenario(JoystickVibrationScenario scenario, int priority)
	{
		if(scenario == null)
			return;

		var joystick = FindJoystick();
		if(joystick == null)
			return;

		// A priority of -1 means the scenario's defaultPriority; for example Play(x) with
		// defaultPriority 5 competes at 5.
		priority = priority == -1 ? scenario.defaultPriority : priority;
		// A lower priority is refused unless the request restarts the active scenario and that
		// scenario allows overriding itself; an equal priority replaces. With nothing active,
		// activePriority is -1, so any priority of -1 or more passes.
		if (scenario != activeScenario ||
			(scenario == activeScenario && scenario.overrideSelf == false))
		{
			if (priority < activePriority)
				return;
		}

		// Reset active
		if(activeScenario != null)
		{
            // The current scenario is stopped before the new one starts, even when they are the
            // same scenario.
            activeScenario.Stop();
		}

		// Try to play it
		var successfulPlay = scenario.Play(joystick, OnEffectStopped);
		// The active scenario and priority are updated only on a successful play; a refused play
		// does not update them here.
		if (successfulPlay)
		{
			activePriority = priority;
			activeScenario = scenario;
		}
	}
	public void StopCurrentScenario()
	{
		if(activeScenario == null)
			return;

		activeScenario.Stop();
    }
	public void Stop(EJoystickVibrationScenario eScenario)
	{
        var scenario = FindScenario(eScenario);
        if (scenario == null)
			return;

		// Only stops the scenario when it is the one currently active; any other scenario is left
		// alone.
		if(scenario != activeScenario)
			return;

        StopCurrentScenario();
	}
    void OnEffectStopped(JoystickVibrationAbstractEffect effect)
    {
        activeScenario = null;
        activePriority = -1;
	}


    JoystickVibrationScenario FindScenario(EJoystickVibrationScenario eScenario)
	{
		var path = eScenario.GetPath();
		return FindScenario(path);
    }
	JoystickVibrationScenario FindScenario(string path)
	{
		JoystickVibrationScenario scenario = null;
        if(cachedScenarios.TryGetValue(path, out scenario) == false)
		{
			// When an entry is missing it is loaded and cached; a failed load is not cached, so it
			// is retried on every request.
			scenario = Resources.Load<JoystickVibrationScenario>(path);
			// UnityEngine.Object's bool conversion is false for a null or destroyed asset.
			if(scenario == false)
				return null;

			// Follows the chain to its last link, so with A pointing to B and B to C, C is cached
			// under A's path.
			while(scenario.otherScenario != null)
			{
				scenario = scenario.otherScenario;
			}

			cachedScenarios.Add(path, scenario);
		}
        return scenario;
    }

    void OnLevelEnd()
    {
        StopCurrentScenario();
    }
    void OnUpdate(float dt)
	{
		if (activeScenario == null)
			return;
		activeScenario.OnUpdate(dt);
	}

	public void PauseVibration()
	{
		if (activeScenario == null)
			return;
		activeScenario.Pause();
	}
	public void ResumeVibration()
	{
		if (activeScenario == null)
			return;
		activeScenario.Resume();
	}


    Joystick FindJoystick()
    {
        // Raw input 0 must be a Rewired poller, and its last active controller must be a joystick
        // that supports vibration; otherwise nothing plays.
        var player = Singletons.inputController.GetRawInput(0) as RewiredInputPoller;
        if (player != null)
		{
            var joystick = player.player.controllers.GetLastActiveController() as Joystick;
            if(joystick != null)
			{
                if (joystick.supportsVibration)
                    return joystick;
            }
        }

		return null;
    }
}
