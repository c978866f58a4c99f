/*
 * Declares the StryxsNest achievement using only the base class's behavior.
 */
using TelmeTra;
using UnityEngine;

public class StryxsNestAch : BaseAchievement
{
    public StryxsNestAch() : base(EAchievement.StryxsNest) { }
}
