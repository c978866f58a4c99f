using UnityEngine;

// 5/14/2015: sets an animator parameter when a trigger is hit by the player
public class AnimatorParameterTrigger : MonoBehaviour {
	public Animator animator;
	public string parameterName;
	public string hitTag = "Player";

	void Start()
	{
		if ( animator == null )
			animator = GetComponent<Animator> ();
	}

	void OnTriggerEnter2D( Collider2D other )
	{
		// Defaults to the "Player" tag. The animator must exist by the time a collider enters.
		if ( other.tag != hitTag )
			return;

		animator.SetTrigger( parameterName );
	}
}
