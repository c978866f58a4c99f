/*
 * Base asset for one vibration effect: subclasses implement play, stop, pause, resume and
 * per-frame update, and a counter shared by every effect type hands out ids.
 */
using System;
using Rewired;
using UnityEngine;

public abstract class JoystickVibrationAbstractEffect : ScriptableObject
{
	public int uniqueId { get; protected set; }

	static int curId = 0;

	protected static void SetUniqueId(JoystickVibrationAbstractEffect effect)
	{
		// An id that is already set is kept, so repeated calls are harmless; since the counter
		// starts at 0, the first id handed out is 1.
		if(effect.uniqueId > 0)
			return;

		curId += 1;
		effect.uniqueId = curId;
	}

	public abstract bool Play(Joystick joystick, Action<JoystickVibrationAbstractEffect> onStopped);
	public abstract void Stop();
	public abstract void Pause();
	public abstract void Resume();

	public abstract void OnUpdate(float dt);
}
