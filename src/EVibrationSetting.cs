/// <summary>
/// Vibration settings, where Max equals 4, the count of members before it.
/// </summary>
public enum EVibrationSetting {
	ShadowCore,
	Cinematics,
	Events,
	Others,
	Max
}
