/// <summary>
/// One locally kept leaderboard entry: name, float score and attachment bytes.
/// </summary>
public class LocalLeaderboardScore
{
	public string name;
	public float score;
	public byte[] attachment;
}
