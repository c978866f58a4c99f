public static class LeaderboardIdExt
{
	public const string SEASON_ID_PREFIX = "_V";
	public const string SEASON_ID_SUFFIX = ""; // Just in case we want to do SEASON# to include L3GENDS or something later.

	/// <summary>
	/// Returns an ELeaderboard as a string to get a specific season, if applicable.
	/// </summary>
	public static string ToStringForSeason(this ELeaderboardId id, int season)
	{
		// Season 0 or below gives the plain enum name; season 2 of FullRunSR_AnyPercent gives
		// "FullRunSR_AnyPercent_V2".
		string ret = id.ToString();
		if (season > 0)
		{
			// Appending string.Empty leaves the result unchanged.
			ret += SEASON_ID_PREFIX + season + string.Empty;
		}
		return ret;
	}
}
