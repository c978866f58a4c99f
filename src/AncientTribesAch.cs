/*
 * Declares the AncientTribes achievement using only the base class's behavior.
 */
using TelmeTra;
using UnityEngine;

public class AncientTribesAch : BaseAchievement
{
    public AncientTribesAch() : base(EAchievement.AncientTribes) { }
}
