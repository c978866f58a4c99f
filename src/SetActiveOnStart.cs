/*
 * Sets its GameObject active or inactive from isActive when Start runs.
 */
using UnityEngine;

public class SetActiveOnStart : MonoBehaviour {
  public bool isActive;

  void Start() {
    gameObject.SetActive(isActive);
  }
}
