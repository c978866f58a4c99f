/*
 * Shows the left and right walls while the AnimateOnContact animation plays, and hides them when
 * it finishes, on player death and on destroy. A missing wall is skipped.
 */
using UnityEngine;

public class DivinitiesElevator : MonoBehaviour
{
	public Transform leftWall;
	public Transform rightWall;
	public AnimateOnContact animOnContact;

	private Animator anim;

	private void Start()
	{
		anim = GetComponent<Animator>();
		// The walls start hidden until onAnimate fires.
		DeactivateWalls();

		animOnContact.onAnimate += OnAnimate;
		animOnContact.onAnimationDone += OnAnimationDone;

		Singletons.noxState.onDeath += OnNoxDeath;
	}

	private void OnDestroy()
	{
		// Hides the walls here too, so they do not stay active once this object is gone.
		DeactivateWalls();

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeath -= OnNoxDeath;
		}

		if (animOnContact != null)
		{
			animOnContact.onAnimate -= OnAnimate;
			animOnContact.onAnimationDone -= OnAnimationDone;
		}
	}

	private void OnNoxDeath()
	{
		DeactivateWalls();
	}

	public void ActivateWalls()
	{
		if (leftWall != null)
		{
			leftWall.gameObject.SetActive(true);
		}

		if (rightWall != null)
		{
			rightWall.gameObject.SetActive(true);
		}
	}

	public void DeactivateWalls()
	{
		if (leftWall != null)
		{
			leftWall.gameObject.SetActive(false);
		}

		if (rightWall != null)
		{
			rightWall.gameObject.SetActive(false);
		}
	}

	private void OnAnimate()
	{
		ActivateWalls();
	}

	private void OnAnimationDone()
	{
		DeactivateWalls();
	}
}
