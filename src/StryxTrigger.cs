/*
 * On player trigger contact, disables itself and, after actionDelay seconds, sends action to stryx
 * if it is set.
 */
using UnityEngine;

public class StryxTrigger : MonoBehaviour
{
	public Stryx stryx;
	public float actionDelay = 0;
	public StryxAction action = StryxAction.Idle;

	private void OnTriggerEnter2D(Collider2D other)
	{
		if (other.tag != "Player") return;

		gameObject.SetActive(false);

		Invoke("ChangeAction", actionDelay);
	}

	private void ChangeAction()
	{
		if (stryx != null)
		{
			stryx.ChangeAction(action);
		}
	}
}
