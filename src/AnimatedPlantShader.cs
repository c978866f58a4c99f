/*
 * Eases plant sway shader values between an idle set and an active set when the player touches the
 * trigger. Start collects the child materials and tweens to idle. OnTriggerEnter2D switches to
 * active and schedules SetIdle after activeDuration. Each switch stops the four tweens and starts
 * new linear ones from the current values, and their callbacks push each value to the collected
 * materials.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimatedPlantShader : MonoBehaviour
{
    /// <summary>
    /// Compared against the name of each child's renderer material; a child whose material has any
    /// other name is not animated.
    /// </summary>
    private const string SHADER_NAME = "Vegetation2D (Instance)";

    /// <summary>
    /// Seconds the active values are held before SetIdle runs; transitionDuration is the length of
    /// each tween between the two sets.
    /// </summary>
    public float activeDuration = 0.5f;
    public float transitionDuration = 0.1f;

    // for each component we have both the value while idling and the value while active
    [Header("Idle")]
    public float idleMoveSpeed;
    public float idleMoveAmount;

    public float idleRotationSpeed;
    public float idleRotationAmoun;

    [Header("Active")]
    public float activeMoveSpeed;
    public float activeMoveAmount;

    public float activeRotationSpeed;
    public float activeRotationAmoun;
    
    // current value acording to active state
    private float currentMoveSpeed;
    private float currentMoveAmount;
    private float currentRotationSpeed;
    private float currentRotationAmoun;

    // slightly more verbose to use method check than just store the value in a variable
    private bool isActive;
    
    // tween tracker
    private int moveSpeedTweenId = -1;
    /// <summary>
    /// -1 marks a slot where no tween has been started yet; each id is replaced by the next
    /// StartTween call.
    /// </summary>
    private int moveAmountTweenId = -1;
    private int rotationSpeedTweenId = -1;
    private int rotationAmounTweenId = -1;

    // all materials that are animated and should listen to current values
    private List<Material> materials;
    
    void Start()
    {
        // The current values start at idle, so the SetIdle call at the end of Start tweens from
        // idle to idle, and its callbacks write the idle values into the collected materials.
        currentMoveSpeed = idleMoveSpeed;
        currentMoveAmount = idleMoveAmount;
        currentRotationSpeed = idleRotationSpeed;
        currentRotationAmoun = idleRotationAmoun;

        // find all materials that we might change
        materials = new List<Material>();
        // Only direct children are scanned, and each is expected to carry a Renderer.
        foreach (Transform child in transform)
        {
            if (child.GetComponent<Renderer>().material.name == SHADER_NAME)
                materials.Add(child.GetComponent<Renderer>().material);
        }

        // set default state after populating the list
        SetIdle();
    }

    /// <summary>
    /// Only a collider tagged Player triggers the effect, and only while idle; the Invoke returns
    /// the plant to idle after activeDuration even if the player is still inside.
    /// </summary>
    void OnTriggerEnter2D(Collider2D other)
    {
        // sanity check
        if (other.tag != "Player")
            return;

        // dont stack-up active state #BugInFirstDemo
        if (isActive)
            return;

        // play effect
        SetActive();

        // return to default
        Invoke("SetIdle", activeDuration);
    }

    /// <summary>
    /// Starting from the current values lets a switch made mid-transition continue from where the
    /// previous tween stopped, without a jump.
    /// </summary>
    private void SetActive()
    {
        isActive = true;

        // stop any current tween
        Tween.Stop(moveSpeedTweenId);
        Tween.Stop(moveAmountTweenId);
        Tween.Stop(rotationSpeedTweenId);
        Tween.Stop(rotationAmounTweenId);
        
        moveSpeedTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateMoveSpeed, currentMoveSpeed, activeMoveSpeed, transitionDuration);
        moveAmountTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateMoveAmount, currentMoveAmount, activeMoveAmount, transitionDuration);
        rotationSpeedTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateRotationSpeed, currentRotationSpeed, activeRotationSpeed, transitionDuration);
        rotationAmounTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateRotationAmount, currentRotationAmoun, activeRotationAmoun, transitionDuration);
    }

    /// <summary>
    /// Invoke calls this by its name string, so renaming it means changing that string as well.
    /// </summary>
    private void SetIdle()
    {
        isActive = false;

        // stop any current tween
        Tween.Stop(moveSpeedTweenId);
        Tween.Stop(moveAmountTweenId);
        Tween.Stop(rotationSpeedTweenId);
        Tween.Stop(rotationAmounTweenId);

        moveSpeedTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateMoveSpeed, currentMoveSpeed, idleMoveSpeed, transitionDuration);
        moveAmountTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateMoveAmount, currentMoveAmount, idleMoveAmount, transitionDuration);
        rotationSpeedTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateRotationSpeed, currentRotationSpeed, idleRotationSpeed, transitionDuration);
        rotationAmounTweenId = Tween.StartTween(TweenFunctions.Linear, UpdateRotationAmount, currentRotationAmoun, idleRotationAmoun, transitionDuration);
    }
    
    /// <summary>
    /// Tween callback: takes the value of the FloatTween passed in, keeps it in
    /// currentRotationAmoun for the next switch, and writes it to _RotationAmount on every
    /// collected material; the other three Update methods do the same for their own property.
    /// </summary>
    private void UpdateRotationAmount(AbstractTween obj)
    {
        for (int i = 0; i < materials.Count; i++)
        {
            currentRotationAmoun = (obj as FloatTween).value;
            materials[i].SetFloat("_RotationAmount", currentRotationAmoun);
        }
    }

    private void UpdateRotationSpeed(AbstractTween obj)
    {
        for (int i = 0; i < materials.Count; i++)
        {
            currentRotationSpeed = (obj as FloatTween).value;
            materials[i].SetFloat("_RotationSpeed", currentRotationSpeed);
        }
    }

    private void UpdateMoveAmount(AbstractTween obj)
    {
        for (int i = 0; i < materials.Count; i++)
        {
            currentMoveAmount = (obj as FloatTween).value;
            materials[i].SetFloat("_MoveAmount", currentMoveAmount);
        }
    }

    private void UpdateMoveSpeed(AbstractTween obj)
    {
        for (int i = 0; i < materials.Count; i++)
        {
            currentMoveSpeed = (obj as FloatTween).value;
            materials[i].SetFloat("_MoveSpeed", currentMoveSpeed);
        }
    }
}
