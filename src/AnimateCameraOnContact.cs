/*
 * Makes the contact animation drive the camera's animator, taking the one in the hierarchy of the
 * scene's SimpleCamera2D when none is assigned.
 */
using UnityEngine;

public class AnimateCameraOnContact : AnimateOnContact {
    protected override void Start() {
        if(anim == null) {
            Camera2D.SimpleCamera2D camera;
            if (Singletons.camera2d != null)
                camera = Singletons.camera2d;
            else
                camera = FindObjectOfType<Camera2D.SimpleCamera2D>();
            if (camera != null) {
                this.anim = camera.GetComponentInHierarchy<Animator>();
            }
        }

        // Runs after anim is set, because the base Start reads the initial state from it and only
        // falls back to this object's Animator while anim is null.
        base.Start();
    }
}
