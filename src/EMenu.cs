/// <summary>
/// Identifies each menu by an explicit number, and the values rise with gaps such as 10, 20, 30,
/// 35, so a member can be added between neighbours without renumbering the others. Most members
/// carry a Path attribute holding a string. Unset is 0, which is the default value of an EMenu
/// field.
/// </summary>
public enum EMenu {
	Unset = 0,
	[Path("Menu/ActWelcome")]
	ActWelcome = 10,
	/// <summary>
	/// Background has no Path attribute, unlike the menus around it.
	/// </summary>
	Background = 20,
	[Path("Menu/BlackFade")]
	BlackFade = 30,
	[Path("Menu/Blocker")]
	Blocker = 35,
	[Path("Menu/BossVignette")]
	BossVignette = 37,
	[Path("Menu/CheatMenu")]
	CheatMenu = 40,
	[Path("Menu/CinematicSkipper")]
	CinematicSkipper = 48,
	[Path("Menu/CircleFadeMenu_Level41")]
	CircleFadeMenu_Level41 = 50,
	[Path("Menu/CollectiblesMenu")]
	Collectibles = 51,
	[Path("Menu/ControllerDisconnectedPopup")]
	ControllerDisconnectedPopup = 52,
	/// <summary>
	/// The DifficultyPopup and MainMenu paths sit under Menu/MainMenu rather than directly under
	/// Menu.
	/// </summary>
	[Path("Menu/MainMenu/Popup/DifficultyPopup")]
	DifficultyPopup = 57,
	[Path("Menu/DownloadPopup")]
	DownloadPopup = 60,
	[Path("Menu/FadingScreen")]
	FadingScreen = 90,
	[Path("Menu/GhostManagerMenu")]
	GhostManager = 110,
	[Path("Menu/HUD")]
	HUD = 150,
	[Path("Menu/InfoPopup")]
	InfoPopup = 160,
	[Path("Menu/LandingScreen")]
	LandingScreen = 180,
	[Path("Menu/LeaderboardPopup")]
	LeaderboardPopup = 185,
	[Path("Menu/LeaderboardProfilePopup")]
	LeaderboardProfilePopup = 186,
	[Path("Menu/LevelSelection")]
	LevelSelection = 190,
	[Path("Menu/ListSelectionPopup")]
	ListSelectionPopup = 200,
	[Path("Menu/LoadingScreen")]
	LoadingScreen = 210,
	[Path("Menu/LoreCollectiblePopup")]
	LoreCollectiblePopup = 220,
	[Path("Menu/MainMenu/MainMenu")]
	MainMenu = 250,
	[Path("Menu/NewSeasonMenu")]
	NewSeasonMenu = 280,
	[Path("Menu/PauseMenu")]
	PauseMenu = 350,
	[Path("Menu/OptionsMenu")]
	OptionsMenu = 351,
	[Path("Menu/ReleaseLogger")]
	ReleaseLogger = 460,
	/// <summary>
	/// SpeedRun and SpeedRunCountdown have no Path attribute.
	/// </summary>
	SpeedRun = 490,
	SpeedRunCountdown = 491,
	[Path("Menu/SpeedrunEndMenu")]
	SpeedRunEnd = 492,
	[Path("Menu/SpeedrunScoreScreen")]
	SpeedrunScoreScreen = 494,
	[Path("Menu/SpinnerPopup")]
	SpinnerPopup = 495,
	[Path("Menu/SplashScreen")]
	SplashScreen = 500,
	[Path("Menu/StoryEndMenu")]
	StoryEnd = 501,
	[Path("Menu/Subtitles")]
	Subtitles = 505,
	/// <summary>
	/// YesNoPopup holds the highest value, 1000.
	/// </summary>
	[Path("Menu/YesNoPopup")]
	YesNoPopup = 1000,
}
