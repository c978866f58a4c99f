/*
 * Turns a set of objects on while the camera's main actor is within playerDistance of this object
 * and off otherwise, changing them only when that state flips.
 */
using UnityEngine;

public class CullObjectsByDistance : MonoBehaviour {
	public GameObject[] objectsToCull;
	public float playerDistance = 50f;
	public bool cullOnStart = true;
	private bool isCulled;

	void Start () {
		if (cullOnStart) {
			PerformCulling(false);
		}
	}

    void Update () {
		CheckCull();
	}

	void CheckCull() {
		bool oldState = isCulled;

		// True means the actor is near, and PerformCulling passes it straight to SetActive, so
		// near objects are active.
		isCulled = Singletons.camera2d != null && Singletons.camera2d.HasMainActor()
			&& Vector2.Distance(Singletons.camera2d.GetMainActor().transform.position.ToVector2(), transform.position.ToVector2()) < playerDistance;

		if (oldState != isCulled) {
			PerformCulling(isCulled);
		}
	}

	void PerformCulling(bool isCulled) {
		for (int i = 0; i < objectsToCull.Length; i += 1) {
			objectsToCull[i].SetActive(isCulled);
		}
	}
}
