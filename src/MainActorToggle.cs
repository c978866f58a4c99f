/*
 * Switches the shared 2D camera's main actor while the toggle is interacting, then restores the
 * previous actor and weight when it stops. The state is checked again at Start and on every
 * activation.
 */
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class MainActorToggle : InteractibleToggle
{
    public bool setToNox;
    public Camera2D.Actor actor;

    private Camera2D.Actor oldActor;
    private float oldWeight;

    public float weight = 1f;

    protected override void Start()
    {
        base.Start();
        RefreshState();
    }

    public override void Activate()
    {
        base.Activate();
        RefreshState();
    }

    private void RefreshState()
    {
        if (Singletons.camera2d == null)
            return;

        // Each activation while interacting captures the current main actor again. If that is
        // already the target, oldActor becomes the target itself, and the later restore is
        // skipped.
        if (isInteracting)
        {
            // Get and save old data
            oldActor = Singletons.camera2d.GetMainActor(out oldWeight);

            Camera2D.Actor targActor = setToNox && Singletons.noxController != null ? Singletons.noxController.actor : actor;
            if (targActor != null && oldActor != targActor)
            {
                Singletons.camera2d.SetMainActor(targActor, weight);
            }
        }
        else if (oldActor != null && Singletons.camera2d.GetMainActor() != oldActor)
        {
            Singletons.camera2d.SetMainActor(oldActor, oldWeight);
            // Cleared so that a later deactivation doesn't restore again.
            oldActor = null;
        }

    }
}
