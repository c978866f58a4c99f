/// <summary>
/// Three application focus states, with Focused as 0 and so the default.
/// </summary>
public enum EApplicationFocusState {
	Focused,
	Constrained,
	Suspended
}
