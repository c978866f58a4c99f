/// <summary>
/// Settings keys run from None (0) to LastSpeedrunPlayed (24), and because the numbers are
/// implicit, inserting a member shifts every later value.
/// </summary>
public enum ELightFallSetting {
	None,
	VolumeMaster,
	VolumeMusic,
	VolumeSFX,
	VolumeAmbience,
	VolumeVO,
	KeyboardLayout,
	ControllerLayout,
	Language,
	VSync,
	MenuScale,
	Subtitles,
	VibrationShadowCore,
	VibrationCinematics,
	VibrationEvents,
	VibrationOthers,
	HasUserSetSubtitles,
	Resolution,
	RefreshRate,
	UseDetailedHud,
	GhostOpacity,
	DisplayGhost,
	InvertSprint,
	WindowedMode,
	LastSpeedrunPlayed
}
