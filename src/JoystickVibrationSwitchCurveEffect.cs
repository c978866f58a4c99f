/*
 * Vibration effect asset that describes motor output as curves: one set for mono and a pair for
 * stereo on motors 0 and 1. Each set holds four curves for low and high frequency and amplitude,
 * plus a loop flag.
 */
using System;
using Rewired;
using UnityEngine;

public class JoystickVibrationSwitchCurveEffect : JoystickVibrationAbstractEffect
{
    public bool loop = false;

    public MotorCurveEffect monoEffect = new MotorCurveEffect(0);
    public MotorCurveEffect[] stereoEffect = new MotorCurveEffect[] { new MotorCurveEffect(0), new MotorCurveEffect(1) };

    [Serializable]
    public class MotorCurveEffect
    {
        public int motorIndex;

        public AnimationCurve lowFrequency;
        public AnimationCurve highFrequency;
        public AnimationCurve lowAmplitude;
        public AnimationCurve highAmplitude;

        /// <summary>
        /// By default every curve is flat from time 0 to 1, at 160 low and 320 high frequency, with
        /// amplitude 0 low and 1 high, the same values MotorValueEffect uses.
        /// </summary>
        public MotorCurveEffect(int motorIndex)
        {
            this.motorIndex = motorIndex;

            lowFrequency = AnimationCurve.Linear(0f, 160f, 1f, 160f);
            highFrequency = AnimationCurve.Linear(0f, 320f, 1f, 320f);
            lowAmplitude = AnimationCurve.Linear(0f, 0f, 1f, 0f);
            highAmplitude = AnimationCurve.Linear(0f, 1f, 1f, 1f);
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
