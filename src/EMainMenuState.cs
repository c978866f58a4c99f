/// <summary>
/// Main menu states in which None is -1, so Continue is 0 and Extras is 7.
/// </summary>
public enum EMainMenuState {
	None = -1,
	Continue,
	LoadGame,
	LevelSelect,
	SpeedRun,
	Options,
	Credits,
	Quit,
	Extras
}
