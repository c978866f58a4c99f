/*
 * Stops current music as the intro starts and plays the configured track when it finishes.
 */
using UnityEngine;

public class A1L01Intro : AbstractIntro
{
    public string music;

    public override void OnStartIntro()
    {
        Singletons.musicPlayer.StopCurrentMusic();
    }

    public override void OnFinishIntro()
    {
        Singletons.musicPlayer.Play(music);
    }

    public override void OnSkipIntro()
    {
    }
}
