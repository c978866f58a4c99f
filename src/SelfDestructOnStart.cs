/*
 * Destroys its own GameObject as soon as Start runs.
 */
using UnityEngine;

public class SelfDestructOnStart : MonoBehaviour {

  void Start() {
    Destroy(gameObject);
  }
}
