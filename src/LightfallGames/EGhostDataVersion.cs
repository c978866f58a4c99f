using System;

namespace LightfallGames
{
	/// <summary>
	/// Save-format versions at which the ghost data layout changed. They share the numbers of the
	/// save files (TelmeTra.SaveGameManager.VERSION), since ghosts are written inside them.
	/// </summary>
	public enum EGhostDataVersion
	{
		// Older data is not read and leaves the ghost empty.
		FixedSpeedRunReset = 8,
		// A flag before the payload tells whether a ghost follows.
		[Obsolete("Superseded by ProperWrapGhostToAvoidTimeOutBug; kept to read older data.")]
		ProperGhostDataForLeaderboards = 9,
		ProperWrapGhostToAvoidTimeOutBug = 20,
		// The writing version is stored in the data.
		AddFullSpeedRunDataAndGameVersion = 24,
		// The speed-run season is stored in the data.
		ImplementSpeedRuns = 28,

		CurrentVersion = TelmeTra.SaveGameManager.VERSION
	}
}
