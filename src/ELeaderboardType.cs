/// <summary>
/// Leaderboard kinds Min, Max and Cumulative, numbered 0 to 2.
/// </summary>
public enum ELeaderboardType {
	Min,
	Max,
	Cumulative
}
