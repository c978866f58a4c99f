/// <summary>
/// Interaction modes numbered from None (0) through Destroy (7).
/// </summary>
public enum EInteractionMode {
	None,
	Touch,
	Activate,
	Unlock,
	Detect,
	Block,
	Attack,
	Destroy
}
