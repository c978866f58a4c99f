/*
 * Destroys this GameObject at Awake during speed-run game modes.
 */
using TelmeTra;
using UnityEngine;

public class DestroyInSpeedRun : MonoBehaviour
{
	private void Awake()
	{
		if(Singletons.gameMode.isSpeedRun)
		{
			Destroy(gameObject);
		}
	}
}
