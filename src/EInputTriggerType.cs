/// <summary>
/// Six trigger kinds that pair press or hold with simultaneous, any or sequence.
/// </summary>
public enum EInputTriggerType {
	SimultaneousPress,
	SimultaneousHold,
	PressAny,
	HoldAny,
	SequencePress,
	SequenceHold
}
