/// <summary>
/// Input device families: keyboard and mouse (0), then four controller kinds.
/// </summary>
public enum EInputMode {
	KeyboardMouse,
	MicrosoftController,
	SonyController,
	NintendoController,
	GenericController
}
