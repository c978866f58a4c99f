/// <summary>
/// Two difficulty levels: Normal (0, the default) and Hard (1).
/// </summary>
public enum EDifficulty {
	Normal,
	Hard,
}
