/*
 * Tracks a boss sequence: starting the descent animation marks it activated, the end of that
 * animation pushes the Boss audio snapshot, and breaking the restraint completes it once.
 * Completing it raises the static onCompleted event and forces the level-end trigger. Separately,
 * it counts player deaths that happen while activated and not sprinting, and on each death
 * teleport it shows a sprint tutorial once that count reaches three. The tutorial's keyboard flag
 * follows the current input mode. Every subscription made in Start is undone in OnDestroy.
 */
using UnityEngine;

public class Animus : MonoBehaviour
{
	/// <summary>
	/// Hashed once, so the SetBool calls below skip hashing the name each time.
	/// </summary>
	private static readonly int SPRINT_TUTO_ACTIVE_ANIM_PARAM = Animator.StringToHash("IsActive");
	private static readonly int SPRINT_TUTO_KEYBOARD_ANIM_PARAM = Animator.StringToHash("IsKeyboard");

	private const int ANIM_LAYER = 0;
	private const string ROAR_ANIM_TRIGGER = "Roar";
	private const string IS_COMPLETE_ANIM_PARAM = "IsComplete";

	public static event System.Action<Animus> onCompleted;

	/// <summary>
	/// Static, so every Animus shares one value; that is why Start resets it.
	/// </summary>
	public static bool wasCompleted { get; private set; }

	public bool wasActivated { get; private set; }

	public AnimateOnContact descent;
	public BreakOnSpin restraint;
	public LoadLevelOnContact levelEnd;

	public Animator sprintTuto;

	private int numDeathsNotSprinting;
	private InputPoller input;


	private void Awake()
	{
		wasActivated = false;
		numDeathsNotSprinting = 0;
	}

	private void Start()
	{
		// Reset here because the static value may still be true from an earlier instance, which
		// would make Complete return at once.
		wasCompleted = false;

		SetSprintTutorialState(false);

		input = Singletons.inputController.GetRawInputQuick();
		input.onUseController += OnStartUsingController;
		input.onUseKeyboard += OnStartUsingKeyboard;
		// Sets the keyboard flag now so it is right before either input event fires.
		RefreshInputModeForSprintTutorial();

		descent.onAnimate += OnStartDescentAnim;
		descent.onAnimationDone += OnStartAnimus;
		restraint.onInteract += OnRestraintBroken;
		Singletons.noxState.onDeath += OnPlayerDeath;
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		// Drops the Boss snapshot so it does not outlast this object.
		Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss);

		if (input != null)
		{
			input.onUseController -= OnStartUsingController;
			input.onUseKeyboard -= OnStartUsingKeyboard;
		}

		if (descent != null)
		{
			descent.onAnimate -= OnStartDescentAnim;
			descent.onAnimationDone -= OnStartAnimus;
		}

		if (restraint != null)
		{
			restraint.onInteract -= OnRestraintBroken;
		}

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeath -= OnPlayerDeath;
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
		}
	}

	private void OnStartDescentAnim()
	{
		wasActivated = true;
	}

	private void OnStartAnimus()
	{
		Singletons.audio.AddSnapshotTransition(EAudioSnapshot.Boss, 0.5f, 20);
	}

	private void OnRestraintBroken(BreakOnSpin obj)
	{
		Complete();
	}

	private void Complete()
	{
		// The restraint can be broken more than once; this guard makes onCompleted and the level
		// end fire at most once until Start resets the flag.
		if (wasCompleted) return;

		wasCompleted = true;
		Singletons.audio.RemoveSnapshotTransition(EAudioSnapshot.Boss, false, 0.25f);

		onCompleted.SafeInvoke(this);

		if (levelEnd != null)
		{
			levelEnd.ForceTrigger();
		}
	}

	private void OnPlayerDeath()
	{
		// Deaths before the descent starts, or while sprinting, are not counted.
		if (wasActivated && !Singletons.noxController.isSprinting)
		{
			numDeathsNotSprinting += 1;
		}
	}

	private void ResetOnDeath()
	{
		// Example: after the third non-sprinting death the count is 3, so the next teleport shows
		// the tutorial unless sprint is inverted. The count never goes back down here, so every
		// later teleport shows it again.
		SetSprintTutorialState(numDeathsNotSprinting >= 3 && !Singletons.saveGame.settings.IsSprintInverted());
	}

	private void OnStartUsingController()
	{
		RefreshInputModeForSprintTutorial();
	}

	private void OnStartUsingKeyboard()
	{
		RefreshInputModeForSprintTutorial();
	}

	private void RefreshInputModeForSprintTutorial()
	{
		if (input != null && sprintTuto != null)
		{
			// True only for KeyboardMouse; any other mode sets it false.
			sprintTuto.SetBool(SPRINT_TUTO_KEYBOARD_ANIM_PARAM, input.inputMode == EInputMode.KeyboardMouse);
		}
	}

	private void SetSprintTutorialState(bool enable)
	{
		if (sprintTuto != null)
		{
			sprintTuto.SetBool(SPRINT_TUTO_ACTIVE_ANIM_PARAM, enable);
		}
	}
}
