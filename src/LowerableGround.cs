/*
 * Provides a navigation area that sinks and rises under animation control. Lowering makes the area
 * movable at once and sets the animator's lowered flag. Raising clears the flag and makes the area
 * static again only when the next animation on layer 0 exits, so it stays movable while it rises.
 */
using TelmeTra.CharacterNavigation;
using UnityEngine;

public class LowerableGround : MovableNavigationArea { 
    private const int ANIM_LAYER = 0;
    private const string LOWERED_ANIM_PARAM = "IsLowered";
    
    private UnhandledOperation.Wrapper animWaitOp;

    public bool isLowered { get; private set; }
    public Animator anim { get; private set; }

    protected override void Awake() {
        // Subscribed before base.Awake so that an onInit raised during it still reaches
        // OnAreaInit, which then unsubscribes itself.
        onInit += OnAreaInit;
        base.Awake();
        anim = this.GetComponentInHierarchy<Animator>();
        if (anim == null) { 
            anim = GetComponentInParent<Animator>();
        }
        animWaitOp = new UnhandledOperation.Wrapper();
    }

    protected virtual void OnAreaInit() {
        onInit -= OnAreaInit;
        // Always start static
        MakeStatic();
    }

    protected override void OnDestroy() {
        onInit -= OnAreaInit;
        base.OnDestroy();
    }

    public void Lower() { 
        if (isLowered) {
            return;
        }
        // Cancels a pending raise wait so its MakeStatic cannot fire after lowering.
        animWaitOp.SafeCancel();
        isLowered = true;
        MakeMovable();
        anim.SetBool(LOWERED_ANIM_PARAM, true);
    }

    public void Raise() { 
        if (isLowered) {
            isLowered = false;
            animWaitOp.SafeCancel();
            // The wait is registered before the flag change that starts the rising animation.
            animWaitOp = anim.WaitForNextAnimation(ANIM_LAYER, onExit: MakeStatic);
            anim.SetBool(LOWERED_ANIM_PARAM, false);
        }
    }

    public bool IsHorizontallyAligned(Vector2 pos) { 
        if (area == null) {
            return false;
        }
        return area.GetBounds().ContainsHorizontally(pos);
    }
}
