/*
 * Advances the tweens once per frame from this component's Update.
 */
using UnityEngine;

public class EarlyRefresh : MonoBehaviour
{
	private void FixedUpdate()
	{
	}

	private void Update()
	{
		Tween.Update();
	}
}
