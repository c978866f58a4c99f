/*
 * Holds the moveParallax switch read by GameParallaxLayer, and saves or restores this object's
 * position.
 */
using UnityEngine;

public class ParallaxOption : MonoBehaviour {

	public bool moveParallax = false;

	[SerializeField, HideInInspector]
	private Vector3 storedPosition;

	public void SavePosition() {
		storedPosition = transform.position;
	}

	public void RestorePosition() {
		transform.position = storedPosition;
	}
}
