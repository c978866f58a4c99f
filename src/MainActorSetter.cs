/*
 * On activation, sets the shared 2D camera's main actor, with the given weight, to either the
 * controller's actor or an assigned actor.
 */
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class MainActorSetter : AbstractActivable
{
    public bool setToNox;
    public Camera2D.Actor actor;
    public float weight = 1f;

    public override void Activate()
    {
        // If setToNox is set but there is no controller, the assigned actor is used instead. If
        // that is also null, nothing changes.
        Camera2D.Actor targActor = setToNox && Singletons.noxController != null ? Singletons.noxController.actor : actor;
        if (targActor != null)
        {
            Singletons.camera2d.SetMainActor(targActor, weight);
        }
    }
}
