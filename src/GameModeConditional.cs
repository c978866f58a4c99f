/*
 * Destroys its GameObject on Awake when the game mode does not fit. With checkDifficulty, the
 * object stays only in the chosen difficulty, or only outside it when isActiveOnlyInDifficulty is
 * false. With checkSpeedRun, it stays only when isSpeedRun equals isSpeedRunExclusive.
 */
using UnityEngine;

public class GameModeConditional : MonoBehaviour
{
	public bool checkSpeedRun = false;
	public bool checkDifficulty = true;
	public bool isActiveOnlyInDifficulty = true;
	public EDifficulty difficulty = EDifficulty.Hard;
	public bool isSpeedRunExclusive = true;

	void Awake ()
	{
		bool shouldStopHere = false;
		if (checkDifficulty)
		{
			if (isActiveOnlyInDifficulty)
			{
				if (Singletons.gameMode.difficulty != difficulty)
				{
					shouldStopHere = true;
					Destroy(gameObject);
				}
			}
			else
			{
				if (Singletons.gameMode.difficulty == difficulty)
				{
					shouldStopHere = true;
					Destroy(gameObject);
				}
			}
		}
		
		if (!shouldStopHere && checkSpeedRun && isSpeedRunExclusive != Singletons.gameMode.isSpeedRun)
		{
			shouldStopHere = true;
			Destroy(gameObject);
		}
	}
}
