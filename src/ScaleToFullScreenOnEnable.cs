/*
 * Each time the object is enabled, it has the 2D camera scale its renderer to fill the screen; the
 * renderer is looked up once in Awake.
 */
using System;
using UnityEngine;

using Random = UnityEngine.Random;

[RequireComponent(typeof(Renderer))]
public class ScaleToFullScreenOnEnable : MonoBehaviour {

	Renderer cachedRenderer;

	//------------------------------------------------------------------//
	// GENERIC MEMBERS													//
	//------------------------------------------------------------------//
	void Awake() {
		cachedRenderer = GetComponent<Renderer>();
	}

	void OnEnable() {
        // Does nothing when the camera singleton isn't available yet.
        if (cachedRenderer != null && Singletons.camera2d != null)
        {
            Singletons.camera2d.ScaleToFullScreen(cachedRenderer);
        }
	}
}
