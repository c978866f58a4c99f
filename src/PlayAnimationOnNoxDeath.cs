using UnityEngine;

public class PlayAnimationOnNoxDeath : MonoBehaviour
{
	public bool onDeath = true;
	public bool onDeathTeleport;
	public string animToPlay;
	public Animator anim;

	void Start()
    {
		// Both flags may be set, which plays the animation twice per death; handlers are removed
		// on destroy.
		if(onDeath)
			Singletons.noxState.onDeath += PlayAnim;

		if(onDeathTeleport)
			Singletons.noxState.onDeathTeleport += PlayAnim;

		if(anim == null)
			anim = GetComponent<Animator>();
	}
	
	void PlayAnim()
	{
		anim.Play(animToPlay);
	}

	void OnDestroy()
	{
		Singletons.noxState.onDeath -= PlayAnim;
		Singletons.noxState.onDeathTeleport -= PlayAnim;
	}
}
