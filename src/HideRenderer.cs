/*
 * Disables the Renderer on its own GameObject once, in Awake.
 */
using UnityEngine;

public class HideRenderer : MonoBehaviour {
  void Awake() {
    GetComponent<Renderer>().enabled = false;
  }

	void Update() {}
}
