/// <summary>
/// Seven audio snapshots, with Default as 0 and PauseMenu as 6.
/// </summary>
public enum EAudioSnapshot {
	Default,
	Boss,
	FocusVO,
	GhostfieldsVO,
	OnlySFX,
	Cutscene,
	PauseMenu,
}
