/// <summary>
/// Controller layout choices, where SystemDefault is 0 and so the default value.
/// </summary>
public enum EControllerLayoutSetting {
	SystemDefault,
	Default,
	Asian
}
