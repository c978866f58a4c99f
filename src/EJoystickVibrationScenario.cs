/// <summary>
/// Orders Min (0), MenuHover (1), MenuClick (2) and Max (3), and each scenario between Min and Max
/// carries a Path string.
/// </summary>
public enum EJoystickVibrationScenario{
	Min,
	[Path("JoystickVibration/Switch/ValueEffects/MenuHover/Scenerio")]
	MenuHover,
	[Path("JoystickVibration/Switch/ValueEffects/MenuClick/Scenerio")]
	MenuClick,
	Max
}
