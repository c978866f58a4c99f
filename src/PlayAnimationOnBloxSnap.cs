/*
 * Plays animToPlay on the Animator, by default this object's own, after the base snap handling
 * runs.
 */
using UnityEngine;

public class PlayAnimationOnBloxSnap : BloxSnappable
{
	public Animator animator;
	public string animToPlay;

	protected override void Start()
	{
		if(animator == null)
			animator = GetComponent<Animator>();

		base.Start();
	}

	public override void Snapped()
	{
		base.Snapped();
		animator.Play(animToPlay);
	}
}
