/// <summary>
/// Seven user privileges, numbered from CloudSave (0) to PrivateOnlineMultiplayer (6).
/// </summary>
public enum EUserPrivilege {
	CloudSave,
	Leaderboards,
	ViewProfile,
	Communications,
	VoiceChat,
	Matchmaking,
	PrivateOnlineMultiplayer
}
