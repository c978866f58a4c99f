/*
 * Declares the AMusicalTreasure achievement using only the base class's behavior.
 */
using TelmeTra;
using UnityEngine;

public class AMusicalTreasureAch : BaseAchievement
{
    public AMusicalTreasureAch() : base(EAchievement.AMusicalTreasure) { }
}
