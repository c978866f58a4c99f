/// <summary>
/// Completion tiers ascend from None (0) to Platinum (4).
/// </summary>
public enum ESpeedRunCompletionTier {
	None,
	Bronze,
	Silver,
	Gold,
	Platinum
}
