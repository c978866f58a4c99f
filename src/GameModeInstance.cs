/*
 * Holds inspector-set game mode values: a difficulty and two speed-run flags.
 */
using UnityEngine;

public class GameModeInstance : MonoBehaviour
{
	public bool isFullSpeedRun;
	public bool isSpeedRun = true;
	public EDifficulty difficulty = EDifficulty.Hard;
}
