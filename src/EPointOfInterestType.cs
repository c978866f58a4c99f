/// <summary>
/// Point-of-interest kinds: Default (0), Fireflies (1) and CameraFocus (2).
/// </summary>
public enum EPointOfInterestType {
	Default,
	Fireflies,
	CameraFocus,
}
