/*
 * Fires the enter and exit triggers on the first Animator found in this object's hierarchy, and
 * does nothing when there is none.
 */
using UnityEngine;

public class WormHole : MonoBehaviour
{
	[SerializeField]
	private string enterHoleAnimTrigger = "EnterHole";

	[SerializeField]
	private string exitHoleAnimTrigger = "ExitHole";

	private Animator cachedAnimator;

	private void Start()
	{
		cachedAnimator = this.GetComponentInHierarchy<Animator>();
	}

	public void PlayEnterHoleAnim()
	{
		if (cachedAnimator != null)
		{
			cachedAnimator.SetTrigger(enterHoleAnimTrigger);
		}
	}

	public void PlayExitHoleAnim()
	{
		if (cachedAnimator != null)
		{
			cachedAnimator.SetTrigger(exitHoleAnimTrigger);
		}
	}
}
