/*
 * Declares shared enumerations: two segment selection strategies, the named sources listed in
 * PreventNoxControlSource, and the actions of StryxAction. None set explicit values, so members
 * number from zero in declaration order.
 */
using System;
using UnityEngine;
using Rewired;

public enum SegmentSelectionMode
{
    RoundRobin,
    Random
}

public enum PreventNoxControlSource
{
    A1L01_Conclusion,
    Elevator,
    A1L03_Cinematic,
    LevelIntro,
    LevelOutro,
    Death,
    SpeedrunCountdown,
    Spawn,
    Teleport,
    Interactible,
    GameplayBlocker,
    Act4BossTractorBeam,
    Act4BossIntro,
    Act4BossOutro,
    DelayedDeath,
    A3L04_Conclusion
}

public enum StryxAction { FlyHurt, Talk, StopTalk, LandFast, LandSlow, Idle, Invisible }
