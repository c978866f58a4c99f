/// <summary>
/// Keyboard layouts: Qwerty (0, the default) and Azerty (1).
/// </summary>
public enum EKeyboardLayoutSetting {
	Qwerty,
	Azerty
}
