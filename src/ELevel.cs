/// <summary>
/// Every level, named as its scene. Values follow play order, since the code compares levels with
/// < and >: the menu and prologue levels, the story acts 1 to 4, then the speed-run levels, with
/// Max above all. Ghost files store the value in one byte, so it stays below 256.
/// </summary>
public enum ELevel {
	// No level; also stands for the full speed run (ELevelsMap.FULL_SPEED_RUN_LEVEL).
	NONE = 0,
	// Level 0 under the name used for full-run ghost collections.
	__00__ = NONE,

	// Below A1L01, so the story progression never tracks these.
	SplashScreen,
	Forest_6,
	A0Prologue,
	A0PrologueToSomewhere,

	A1L01,
	A1L02,
	A1L03,

	A2L01_Sentinel,
	A2L02_Hautes_Herbes,
	A2L03_Temple,

	A3L01_The_Ghostfields,
	A3L02_The_Rogue_Friend,
	A3L03_The_Viperas_Forest,
	A3L04_Sylveon,

	A4L01_Giant_Mouth,
	A4L02_Hidden_Grotto,
	A4L03_Numbras_Core,
	A4L04_CelestialPalace,
	A4L05,

	// Speed-run levels, in the order of their ids in ELevelsMap.LevelIdToLevel.
	SpeedRun_AnimalKingdom,
	SpeedRun_HotPursuit,
	SpeedRun_SylveonBackDoor,
	SpeedRun_InvertedWorld,
	SpeedRun_VoidHole,

	// Above every level; read as the full speed run by ELevelsMap.IsFullSpeedRun.
	Max
}
