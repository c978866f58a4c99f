/// <summary>
/// Activation timing choices: all at once, sequential delays or random delays.
/// </summary>
public enum EActivationPatternMode {
	AllAtOnce,
	SequentialDelays,
	RandomDelays
}
