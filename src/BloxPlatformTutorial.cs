/*
 * A device-matched prompt whose animator flag follows whether the player character is in the air.
 * UpdateAssets fetches the Animator again from each newly chosen prompt. Update sets isActivated
 * to true when the character leaves the ground and to false when it lands.
 */
using UnityEngine;

public class BloxPlatformTutorial : BaseInputTutorial
{
    const string IS_ACTIVATED_PARAM = "isActivated";

    bool isNoxTouchingFloor;

    Animator anim;

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    public override void Deactivate()
    {
        base.Deactivate();
    }

    protected override void UpdateAssets()
    {
        base.UpdateAssets();
        if(tutorialGameObject != null)
            anim = tutorialGameObject.GetComponent<Animator>();
        else
            anim = null;
    }

    void Update()
    {
        if(!isActive) return;

        var wasNoxTouchingFloor = isNoxTouchingFloor;
        isNoxTouchingFloor = Singletons.noxController.IsTouchingGround();
        // Only changes are written, so a prompt swapped in mid-air keeps its default flag until
        // the next takeoff or landing.
        if(wasNoxTouchingFloor != isNoxTouchingFloor && anim != null)
        {
            anim.SetBool(IS_ACTIVATED_PARAM, !isNoxTouchingFloor);
        }
    }
}
