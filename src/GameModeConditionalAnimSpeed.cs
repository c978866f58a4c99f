/*
 * On Awake, sets the Animator speed to hardSpeed on Hard and to normalSpeed otherwise, using this
 * object's own Animator when none is assigned.
 */
using UnityEngine;

public class GameModeConditionalAnimSpeed : MonoBehaviour
{
	public Animator anim;
	public float normalSpeed = 1f;
	public float hardSpeed = 1f;

	private void Awake()
	{
		if (anim == null)
		{
			anim = GetComponent<Animator>();
		}

		if (anim == null)
		{
			return;
		}

		anim.speed = Singletons.gameMode.difficulty == EDifficulty.Hard ? hardSpeed : normalSpeed;
	}
}
