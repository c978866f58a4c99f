/*
 * Vibration effect asset that holds one resource loader for a mono source and an array of loaders
 * for stereo sources.
 */
using System;
using Rewired;

public class JoystickVibrationSwitchFileEffect : JoystickVibrationAbstractEffect
{
    public ResourcesItemLoader mono;
    public ResourcesItemLoader[] stereo;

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
