/*
 * Has only an empty FixedUpdate, so it adds no per-step work.
 */
using UnityEngine;

public class LateRefresh : MonoBehaviour
{
	private void FixedUpdate()
	{
	}
}
