/// <summary>
/// Carries the previous and the new ghost opacity for one change.
/// </summary>
public struct GhostOpacityChangeEvent {
	public float old;
	public float opacity;
}
