/*
 * Guides the player through a stack of wall-jump steps, with one animated cube per step.
 * RefreshRects stacks one rectangle per cube, going upward from just below the object. Each frame,
 * Update finds which rectangle holds the player's height, moves that step through prompt, attempt
 * and done, and writes a state integer to every cube's animator. A step succeeds when the player
 * spawns a shield blox during a jump and then holds a wall while touching the blox. Falling below
 * the whole stack, or dying, resets every step.
 */
using TelmeTra;
using System;
using UnityEngine;

public class BloxWallJumpTutorial : MonoBehaviour
{
    #region State serialized classes


    [Serializable]
    public class Data
    {
        public Animator cube;
        public float height;
        /// <summary>
        /// RefreshRects computes this from height; it is not set by hand.
        /// </summary>
        internal LightFallRect rect;
    }
    #endregion

    /// <summary>
    /// These values are written to each cube's "State" animator integer.
    /// </summary>
    private const int ANIM_STATE_INACTIVE = 0;
    private const int ANIM_STATE_JUMP_PROMPT = 1;
    private const int ANIM_STATE_ACTIVE = 2;
    private const int ANIM_STATE_DONE = 3;
    private const float RECT_WIDTH = 50.0f;
    private const float HALF_RECT_WIDTH = RECT_WIDTH / 2.0f;

    private static readonly int ANIM_STATE_PARAM = Animator.StringToHash("State");

    /// <summary>
    /// The union of all cube rectangles; Update treats its bottom as the reset line.
    /// </summary>
    private LightFallRect rect;
    /// <summary>
    /// This is -1 while no step is chosen and equals cubes.Length once every step is done.
    /// </summary>
    private int activeCubeIndex;
    private int currentCubeState;
    private bool hasSpawnedBlox;

    public float yOffset = -5.0f;

    bool isActive;

    public Data[] cubes = new Data[0];


    void Start()
    {
        activeCubeIndex = -1;
        currentCubeState = ANIM_STATE_INACTIVE;
        hasSpawnedBlox = false;

        isActive = true;

        RefreshRects();

        Singletons.noxBlox.blox.onSpawn += OnBloxSpawned;
        Singletons.noxState.onDeath += this.ResetOnDeath;
    }

    void OnDestroy()
    {
        if(Singletons.noxBlox != null && Singletons.noxBlox.blox != null)
        {
            Singletons.noxBlox.blox.onSpawn -= OnBloxSpawned;
        }

        if(Singletons.noxState != null)
        {
            Singletons.noxState.onDeath -= this.ResetOnDeath;
        }
        
    }

    void ResetOnDeath()
    {
        this.DoReset();
    }

    public void RefreshRects()
    {
        // Example: with the object at (100, 20), yOffset -5 and heights 10 then 15, the first
        // rectangle gets position (75, 15) and size (50, 10), and the second gets position (75,
        // 25) and size (50, 15).
        rect = default;
        Vector2 cubePos = transform.position;
        cubePos.x -= RECT_WIDTH / 2.0f;
        cubePos.y += yOffset;
        Vector2 cubeSize = new Vector2(RECT_WIDTH, 0.0f);
        // Each rectangle starts where the previous one's height ended, so the cubes stack upward
        // in array order.
        for(int i = 0; i < cubes.Length; i++)
        {
            cubeSize.y = cubes[i].height;
            cubes[i].rect = new LightFallRect(cubePos, cubeSize  );
            rect.Encapsulate(cubes[i].rect);
            cubePos.y += cubeSize.y;
        }
    }

    public void DoReset()
    {
        // Going back to "no step chosen" makes the next Update detect the step again from the
        // player's height.
        activeCubeIndex = -1;
        currentCubeState = ANIM_STATE_INACTIVE;
        hasSpawnedBlox = false;
        for(int i = 0; i < cubes.Length; i++)
        {
            cubes[i].cube.SetInteger(ANIM_STATE_PARAM, ANIM_STATE_INACTIVE);
        }
    }

    public void Activate()
    {
        // Start already sets isActive, so Activate only matters after Deactivate. Deactivate does
        // not hide the object; it only stops Update.
        if(isActive) return;
        isActive = true;
        if(!this.gameObject.activeSelf) this.gameObject.SetActive(true);
    }

    public void Deactivate()
    {
        if(!isActive) return;
        isActive = false;
    }

    public bool IsActive()
    {
        return isActive;
    }

    bool isNoxJumping
    {
        get
        {
            // Only a jump that is still in the air counts.
            return Singletons.noxController.isJumping && Singletons.noxController.isAirborne;
        }
    }

    private bool doResetCubeStateToJump
    {
        get
        {
            // This becomes true once the player is back on the ground, or holding a wall, without
            // jumping again. That means the attempt ended without success.
            return !isNoxJumping && (
                Singletons.noxController.IsTouchingGround() ||
                (Singletons.noxController.isGrabbingWall && Singletons.noxController.IsTouchingWall()));
        }
    }

    private void OnBloxSpawned(BloxControlMode mode)
    {
        // Only a shield spawned during a jump counts toward the current step.
        if(mode == BloxControlMode.Shield && isNoxJumping)
        {
            hasSpawnedBlox = true;
        }
    }
    
    private void Update()
    {
        if(!isActive) return;
        
        var yNox = Singletons.noxController.transform.position.y;
        //RESET on falling below the tutorial
        if( yNox < rect.bottom)
        {
            DoReset();
            return;
        }

        // After the last step completes, the index stays at cubes.Length and the cube animators
        // stay unchanged until a reset.
        if(activeCubeIndex >= cubes.Length) return;


        //GET CURRENT INDEX
        if(activeCubeIndex < 0)
        {
            // This picks the first rectangle that contains the player's height, and a negative
            // result means none was found. The search runs only while no step is chosen, so once a
            // step starts, only success or a reset changes it.
            activeCubeIndex = cubes.FirstIndex(d => yNox >= d.rect.bottom && yNox <= d.rect.top);
            this.currentCubeState = activeCubeIndex >= 0 ? ANIM_STATE_JUMP_PROMPT : ANIM_STATE_INACTIVE;
            hasSpawnedBlox = false;
        }
        

        //WE ARE IN RECT - update state.
        if(activeCubeIndex >= 0)
        {
            if(activeCubeIndex < cubes.Length)
            {
                
                // A jump always moves the step to the attempt state, even from the prompt state.
                if(isNoxJumping)
                {
                    //BEGIN interaction state
                    currentCubeState = ANIM_STATE_ACTIVE;
                }
                else if(currentCubeState == ANIM_STATE_ACTIVE)
                {
                    // All four conditions must hold in the same frame. Example: with 3 cubes,
                    // succeeding on index 2 makes the index 3 and the state DONE.
                    if(hasSpawnedBlox  && Singletons.noxController.isGrabbingWall && Singletons.noxController.IsTouchingWall() && Singletons.noxController.IsTouchingBlox())
                    {
                        //SUCCESS.
                        activeCubeIndex++;
                        currentCubeState = activeCubeIndex < cubes.Length? ANIM_STATE_JUMP_PROMPT: ANIM_STATE_DONE;
                        hasSpawnedBlox = false;
                    }
                    //NOT jumping / Grabbing wall - either RESET or did something - reset to jump
                    else if (doResetCubeStateToJump)
                    {
                        currentCubeState = ANIM_STATE_JUMP_PROMPT;
                        hasSpawnedBlox = false;
                    }

                }
            }
            else 
            {
                currentCubeState = ANIM_STATE_DONE;
            }
        }

        //APPLY STATE TO ALL
        for(int i = 0; i < cubes.Length; i++)
        {
            // Steps below the current index show done, the current step shows its state, and later
            // steps show inactive. With index 1 of 3 cubes the states are DONE, the current state,
            // then INACTIVE. With index -1 every cube is inactive.
            cubes[i].cube.SetInteger(ANIM_STATE_PARAM,
                i < activeCubeIndex ? ANIM_STATE_DONE:
                i == activeCubeIndex ? currentCubeState:
                ANIM_STATE_INACTIVE);
        }
    }
}
