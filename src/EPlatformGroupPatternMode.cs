/// <summary>
/// Platform group patterns numbered 0 to 4, whose first three names match EActivationPatternMode.
/// </summary>
public enum EPlatformGroupPatternMode {
	AllAtOnce,
	SequentialDelays,
	RandomDelays,
	MaintainActiveNumber,
	MaintainNumberWithDelayedSpawns,
}
