/*
 * Describes one vibration request for the manager: default priority, settings category, whether it
 * may restart itself, and a link to a further scenario. Every call goes to the effect property and
 * does nothing, or returns false, when that property is null.
 */
using System;
using Rewired;
using UnityEngine;

public class JoystickVibrationScenario : ScriptableObject
{
	public string fancyName;
	public int defaultPriority;
	public EVibrationSetting vibrationType = EVibrationSetting.Others;
	public bool overrideSelf = true;

	public JoystickVibrationAbstractEffect switchEffect;
	public JoystickVibrationScenario otherScenario;

	JoystickVibrationAbstractEffect _effect;
	public JoystickVibrationAbstractEffect effect
	{
		get
		{
			// The comparison uses Unity's null check, so a destroyed effect reads as null.
			if (_effect == null)
				_effect = null;
			return _effect;
		}
	}

	public bool Play(Joystick joystick, Action<JoystickVibrationAbstractEffect> onStopped)
	{
		if (effect == null)
        {
			return false;
        }

        // A saved vibration level of 0 for this vibrationType makes Play fail, and the manager
        // does not update its active scenario.
        if (Singletons.saveGame.settings.GetVibration(vibrationType) == 0)// disable vibration
            return false;// don't even bother calling the effect
		return effect.Play(joystick, onStopped);
	}
	public void Stop()
	{
		if (effect == null) 
			return;
		effect.Stop();
	}
	public void Pause()
	{
		if(effect == null)
			return;
		effect.Pause();
	}
	public void Resume()
	{
		if (effect == null)
			return;
		effect.Resume();
	}
	public void OnUpdate(float dt)
	{
		if(effect == null)
			return;
		effect.OnUpdate(dt);
	}
}
