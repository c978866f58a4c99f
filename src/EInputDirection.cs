/// <summary>
/// Four input directions plus Unset, which is 0 and so the default.
/// </summary>
public enum EInputDirection {
	Unset,
	Left,
	Right,
	Up,
	Down
} 
