/*
 * Vibration effect asset made of constant motor steps, each with a duration, two frequencies and
 * two amplitudes, plus a loop count that starts at 1.
 */
using System;
using Rewired;
using UnityEngine;

public class JoystickVibrationSwitchValueEffect : JoystickVibrationAbstractEffect
{
	public int loopCount = 1;
	public MotorValueEffect[] monoEffects = new MotorValueEffect[]
	{
		new MotorValueEffect()
	};

	[Serializable]
	public class MotorValueEffect
	{
		public float duration;

		[Tooltip("From 40hz to 640hz, centers around 160hz")]
		public float lowFrequency;
		[Tooltip("From 80hz to 1280hz, centers around 320hz")]
		public float highFrequency;

		[Tooltip("From 0f to 1f. Low + High must not exceed 1")]
		public float lowAmplitude;
		[Tooltip("From 0f to 1f. Low + High must not exceed 1")]
		public float highAmplitude;

		/// <summary>
		/// The defaults give one step of 0.1 duration at the centre frequencies 160 and 320, with
		/// all amplitude on the high band, so low plus high equals exactly 1.
		/// </summary>
		public MotorValueEffect()
		{
			duration = 0.1f;
			lowFrequency = 160f;
			highFrequency = 320f;
			lowAmplitude = 0f;
			highAmplitude = 1f;
		}
	}

	public override bool Play(Joystick joystick, Action<JoystickVibrationAbstractEffect> onStopped)
	{
		return false;
	}
	public override void Stop()
	{

	}
    public override void Pause()
	{
	}
    public override void Resume()
	{
	}
    public override void OnUpdate(float dt)
	{
		
	}
}
