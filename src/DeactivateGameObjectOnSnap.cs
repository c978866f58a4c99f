/*
 * When snapped, deactivates the assigned object; does nothing if unassigned.
 */
using UnityEngine;

public class DeactivateGameObjectOnSnap : BloxSnappable
{
	public GameObject go;



	public override void Snapped()
	{
		if (go == null)
			return;

		go.SetActive(false);
	}
}
