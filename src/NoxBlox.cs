/*
 * Turns the Shield, RotoBlox, SpawnBlox and FreeControl buttons into actions on the Blox
 * component. Which actions are allowed depends on unlock flags computed from the saved level and
 * checkpoint. Start registers the four handlers and OnDestroy unregisters them. Each handler
 * checks its unlock flag and CanProcessInput, then branches on blox.controlMode and calls a Blox
 * method. After acting, it consumes the event and the other blox inputs, so a single press
 * triggers a single action. The Unlock methods set flags at runtime and raise static events,
 * including a final event once all five features are unlocked.
 */
using System;
using TelmeTra;
using UnityEngine;

// Disable Warning CS0108: 'member' hides inherited member 'member'. Use the new keyword if hiding was intended.
#pragma warning disable 0108

public class NoxBlox : MonoBehaviour
{
	/// <summary>
	/// Pairs an input action name with the flag that ConsumeAllBloxInputs passes to Consume for
	/// that action.
	/// </summary>
	public class BloxInputData
	{
		public string input;

		public bool consumeUntilReset;

		public BloxInputData(string input, bool consumeUntilReset = true)
		{
			this.input = input;
			this.consumeUntilReset = consumeUntilReset;
		}
	}

	public static event Action onUnlockedPlatform;

	public static event Action onUnlockedWallJump;

	public static event Action onUnlockedFreeMove;

	public static event Action onUnlockedSocketRotation;

	public static event Action onUnlockedRotoblox;

	public static event Action onFullBloxUnlock;

	public static event Action onSomethingUnlocked;

	public static readonly int BLOX_FAIL_SPAWN_ANIM_TRIGGER = Animator.StringToHash("FailBloxSpawn");

	/// <summary>
	/// These actions are consumed together after any blox action. Shield is the only one created
	/// with consumeUntilReset false.
	/// </summary>
	public static readonly BloxInputData[] BLOX_INPUTS = new BloxInputData[]
																												{
																														new BloxInputData("RotoBlox"),
																														new BloxInputData("FreeControl"),
																														new BloxInputData("SpawnBlox"),
																														new BloxInputData("Shield", false),
																												};

	/// <summary> Priority should be higher than GameplayController but lower than NoxController. </summary>
	public const int INPUT_PRIORITY = -2;

	public Animator bloxFXAnimMain;

	[HideInInspector]
	public Blox blox;

	[HideInInspector]
	public BloxAsset bloxAsset;

	/// <summary>
	/// Works as a counter rather than a bool: each set to true increments it, and each set to false
	/// decrements it, clamped at zero. Setting true twice and false once leaves 1, so the property
	/// still reads true until every caller has released it.
	/// </summary>
	int numChecksWhileDisabled = 0;
	public bool checkInputWhileDisabled
	{
		get { return numChecksWhileDisabled > 0; }
		set
		{
			if (value == true) ++numChecksWhileDisabled;
			else if (--numChecksWhileDisabled < 0) numChecksWhileDisabled = 0;
		}
	}




	Animator camAnim;

	bool isPlatformUnlocked;
	bool isFreeMoveUnlocked;
	bool isSocketRotationUnlocked;
	bool isWallJumpUnlocked;
	bool isRotobloxUnlocked;

	bool deactivateFreeControlOnUp;

	bool isForcingSpinDirection = false;
	bool forceClockwiseSpin = false;

	/// <summary>
	/// Finds the Blox and BloxAsset children under the scene object "BloxAnchor". Awake runs before
	/// any Start, so blox is set before Start or the input handlers use it.
	/// </summary>
	void Awake()
	{
		var anchor = GameObject.Find("BloxAnchor");

		blox = anchor.transform.Find("Blox").GetComponent<Blox>();
		bloxAsset = anchor.transform.Find("NoxBloc").GetComponent<BloxAsset>();


		isForcingSpinDirection = false;
		numChecksWhileDisabled = 0;
	}
	/// <summary>
	/// All flags start false, so CanProcessInput rejects input until the save-load callback runs.
	/// </summary>
	void Start()
	{
		// Check if unlocked.
		isPlatformUnlocked = false;
		isFreeMoveUnlocked = false;
		isRotobloxUnlocked = false;
		isWallJumpUnlocked = false;
		isSocketRotationUnlocked = false;
		// The callback can run after Start returns. Speed-run mode unlocks every feature
		// regardless of progress.
		Singletons.saveGame.WaitUntilLoaded(() =>
		{
			ELevel level;
			EDifficulty diff;
			int checkpoint;
			float time;

			var slot = Singletons.saveGame.currentProgressionSlot;
			slot.GetProgression(out level, out diff, out checkpoint, out time);

			// The > comparison relies on ELevel being ordered by progression. For example, at
			// A1L01 checkpoint 2 the platform stays locked, at checkpoint 3 it unlocks, and any
			// later level unlocks it.
			isPlatformUnlocked = level > ELevel.A1L01 || (level == ELevel.A1L01 && checkpoint >= 3) || Singletons.gameMode.isSpeedRun;
			isFreeMoveUnlocked = level > ELevel.A1L02 || (level == ELevel.A1L02 && checkpoint >= 2) || Singletons.gameMode.isSpeedRun;
			isRotobloxUnlocked = level > ELevel.A1L02 || (level == ELevel.A1L02 && checkpoint >= 4) || Singletons.gameMode.isSpeedRun;
			isSocketRotationUnlocked = level > ELevel.A1L02 || (level == ELevel.A1L02 && checkpoint >= 3) || Singletons.gameMode.isSpeedRun;
            isWallJumpUnlocked = level > ELevel.A2L01_Sentinel || (level == ELevel.A2L01_Sentinel && checkpoint >= 8) || Singletons.gameMode.isSpeedRun;
		});

        // If neither the singleton nor a scene search finds a camera, camAnim stays null and
        // failed spawns skip the shake.
        Camera2D.SimpleCamera2D cam;
        if (Singletons.camera2d != null)
        {
            cam = Singletons.camera2d;
        }
        else
        {
            cam = FindObjectOfType<Camera2D.SimpleCamera2D>();
        }
        if (cam != null)
            camAnim = cam.GetComponentInHierarchy<Animator>();

        InputController.RegisterToSingleButtonEvent("Shield", OnInputShield, priority: INPUT_PRIORITY);
        InputController.RegisterToSingleButtonEvent("RotoBlox", OnInputRotoblox, priority: INPUT_PRIORITY);
        InputController.RegisterToSingleButtonEvent("SpawnBlox", OnInputPlatform, priority: INPUT_PRIORITY);
		InputController.RegisterToSingleButtonEvent("FreeControl", OnInputFreeControl, priority: INPUT_PRIORITY);
	}

	void OnDestroy()
	{
		InputController.UnregisterFromSingleButtonEvent("Shield", OnInputShield);
		InputController.UnregisterFromSingleButtonEvent("RotoBlox", OnInputRotoblox);
		InputController.UnregisterFromSingleButtonEvent("SpawnBlox", OnInputPlatform);
		InputController.UnregisterFromSingleButtonEvent("FreeControl", OnInputFreeControl);
	}

	/// <summary>
	/// Acts only on press, as a toggle. In StaticSpin it unspawns the blox, in FreeControl it
	/// leaves free control, and otherwise it tries to enter free control. When canRespawn is false,
	/// the event is not consumed.
	/// </summary>
	void OnInputFreeControl(SingleButtonInputEvent e)
	{
		if(!isFreeMoveUnlocked) return;

		if(!CanProcessInput()) return;

		if(blox.controlMode == BloxControlMode.StaticSpin)
		{
			if(e.IsButtonDown())
			{
				blox.UnSpawn();
				e.Consume();

				// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
				{
					ConsumeAllBloxInputs(e);
				}
			}
		}
		else if(blox.controlMode == BloxControlMode.FreeControl)
		{
			if(e.IsButtonDown())
			{
				blox.DeactivateFreeControl();
				e.Consume();

				// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
				{
					ConsumeAllBloxInputs(e);
				}
			}
		}
		else
		{
			if (e.IsButtonDown())
			{
				if(blox.canRespawn)
				{
					// A failed ActivateFreeControl still consumes the press; only a blocked
					// respawn leaves it unconsumed.
					if(!blox.ActivateFreeControl())
					NotifyOfFailedAttemptToSpawnBlox(false);
					e.Consume();
	
					// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
					{
						ConsumeAllBloxInputs(e);
					}
				}
				else
				{
					NotifyOfFailedAttemptToSpawnBlox(true);
				}
			}
		}
	}

	/// <summary>
	/// Ignored while in free control. The spawn happens on press only when CanSpawnPlatform agrees.
	/// </summary>
	void OnInputPlatform(SingleButtonInputEvent e)
	{
		if(!isPlatformUnlocked) return;

		if(!CanProcessInput()) return;

		if(blox.controlMode == BloxControlMode.FreeControl) return;

		if(CanSpawnPlatform() && e.IsButtonDown())
		{
			if(blox.canRespawn)
			{
				if(!blox.ActivatePlatform())
				NotifyOfFailedAttemptToSpawnBlox(false);
				e.Consume();

				// When this player's raw input mode is not keyboard/mouse, Jump is consumed too,
				// and the press is handed to Nox's early jump buffer instead.
				bool consumeNoxJump = Singletons.inputController.GetRawInput(e.localPlayerId).inputMode != EInputMode.KeyboardMouse;
				ConsumeAllBloxInputs(e, consumeNoxJump);

				if (consumeNoxJump)
				{
					Singletons.noxController.RegisterBloxInputToEarlyJumpInputBuffer();
				}
			}
			else
			{
				NotifyOfFailedAttemptToSpawnBlox(true);
			}
		}
	}
	/// <summary>
	/// A locked Rotoblox is still allowed through while the blox is in StaticSpin. With socket
	/// rotation, a press spins it with false as the direction argument. Otherwise the spawn-spin
	/// fires on release, toward the direction wantsToGoRight picks.
	/// </summary>
	void OnInputRotoblox(SingleButtonInputEvent e)
	{
		if(!isRotobloxUnlocked && blox.controlMode != BloxControlMode.StaticSpin) return;

		if(!CanProcessInput())  return;

		if(isSocketRotationUnlocked && blox.controlMode == BloxControlMode.StaticSpin)
		{
			if(e.IsButtonDown())
			{
				blox.Spin(isForcingSpinDirection ? forceClockwiseSpin : false, skipCooldown: true);
				e.Consume();

				// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
				{
					ConsumeAllBloxInputs(e);
				}
			}
		}
		else if(blox.controlMode != BloxControlMode.FreeControl && e.IsButtonUp())
		{
			if(blox.canRespawn)
			{
				if(!blox.Spin(isForcingSpinDirection ? forceClockwiseSpin : wantsToGoRight, skipCooldown: true))
				NotifyOfFailedAttemptToSpawnBlox(false);
				e.Consume();

				// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
				{
					ConsumeAllBloxInputs(e);
				}
			}
			else
			{
				NotifyOfFailedAttemptToSpawnBlox(true);
			}
		}
	}

	/// <summary>
	/// The branch order matters. First, a StaticSpin press with socket rotation spins with true as
	/// the direction argument. Next, any release deactivates the shield, whatever the mode. Last, a
	/// press outside free control spawns the shield on the side wantsToGoRight picks.
	/// </summary>
	void OnInputShield(SingleButtonInputEvent e)
	{
		if(!isWallJumpUnlocked && blox.controlMode != BloxControlMode.StaticSpin) return;

		if(!CanProcessInput()) return;

		if(isSocketRotationUnlocked && blox.controlMode == BloxControlMode.StaticSpin)
		{
			if(e.IsButtonDown())
			{
				blox.Spin(isForcingSpinDirection ? forceClockwiseSpin : true, skipCooldown: true);
				e.Consume();

				// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
				{
					ConsumeAllBloxInputs(e);
				}
			}
		}
		else if (e.IsButtonUp())
		{
			blox.DeactivateShield();
			e.Consume();

			// NOTE: Slam shield/Piercing shield mode will conflict with blox input.
			{
				ConsumeAllBloxInputs(e);
			}
		}
		else if(blox.controlMode != BloxControlMode.FreeControl && e.IsButtonDown())
		{
			if (CanSpawnAsShield(wantsToGoRight ? Vector2.right : Vector2.left))
			{
				if(blox.canRespawn)
				{
					if(!blox.ActivateShield())
					NotifyOfFailedAttemptToSpawnBlox(false);
					e.Consume(false);

					ConsumeAllBloxInputs(e);
				}
				else
				{
					NotifyOfFailedAttemptToSpawnBlox(true);
				}
			}
		}
	}

	/// <summary>
	/// Inputs that GetInput cannot find are skipped through the null-conditional.
	/// </summary>
	void ConsumeAllBloxInputs(SingleButtonInputEvent e, bool consumeNoxJump = false)
	{
		for (int i = 0; i < BLOX_INPUTS.Length; i++)
		{
			var input = e.currentEvent.GetInput(EInputMapCategory.Default, BLOX_INPUTS[i].input);
			input?.Consume(BLOX_INPUTS[i].consumeUntilReset);
		}

		if (consumeNoxJump)
		{
			var jump = e.currentEvent.GetInput(EInputMapCategory.Default, "Jump");
			jump?.Consume();
		}
	}

	/// <summary>
	/// Returns false when no feature is unlocked, Nox is dead, or the blox is snapping. It also
	/// returns false when Nox cannot be controlled, unless the blox is in FreeControl or
	/// checkInputWhileDisabled is set.
	/// </summary>
	public bool CanProcessInput()
	{
		if(!isPlatformUnlocked && !isRotobloxUnlocked && !isSocketRotationUnlocked && !isWallJumpUnlocked && !isFreeMoveUnlocked) return false;
		if(Singletons.noxState.isDead) return false;
		if(blox.controlMode == BloxControlMode.Snapping) return false;
		if(!Singletons.noxController.CanControl() && blox.controlMode != BloxControlMode.FreeControl && !checkInputWhileDisabled) return false;
		return true;
	}


	/// <summary>
	/// Outside keyboard/mouse mode, the platform is refused while Nox can still jump or is adding
	/// jump force. Otherwise the decision is left to Blox.
	/// </summary>
	public bool CanSpawnPlatform()
	{
		if(blox.controlMode == BloxControlMode.Platform) return false;
		if(Singletons.inputController.GetInputModeQuick() != EInputMode.KeyboardMouse)
		{
			if(Singletons.noxController.CanJump() || Singletons.noxController.IsAddingJumpForce()) return false;
		}

		return blox.CanSpawnAsPlatform();
	}

	public bool CanSpawnAsShield(Vector2 dir)
	{
		if(blox.controlMode == BloxControlMode.Shield) return false;

		return blox.CanSpawnAsShield(dir);
	}

	/// <summary>
	/// If MoveX is beyond ±0.2, its sign decides. Otherwise the facing of the Nox animator decides:
	/// a y rotation near 180° flips the default right, and so does a negative x lossy scale. Both
	/// together cancel out, giving right again.
	/// </summary>
	private bool wantsToGoRight
	{
		get
		{
			// NOTE: Not using analog input because this function is checked for only at the beginning of button press
			// and analog input assumes that input was evaluated during the last frame.
			// It was causing the direction to not choose properly in the non joystick tilt edge case.
			float moveX = Singletons.inputController.GetRawInputQuick().GetAxisRaw("MoveX");
			if (LightfallUtilities.IsApproxEqual(moveX, 0f, 0.2f))
			{
				bool goRight = true;
				if (LightfallUtilities.IsAngleEqual(Singletons.noxAnim.anim.transform.eulerAngles.y, 180f, 10f))
				{
					goRight = !goRight;
				}
				if (!LightfallUtilities.IsApproxOrMore(Singletons.noxAnim.anim.transform.lossyScale.x, 0f))
				{
					goRight = !goRight;
				}
				return goRight;
			}
			else
			{
				return moveX > 0f;
			}
		}
	}

	/// <summary>
	/// True only when both free move and socket rotation are unlocked.
	/// </summary>
	public bool HasUnlockedSocketRotation()
	{
		return isFreeMoveUnlocked && isSocketRotationUnlocked;
	}

	/// <summary>
	/// Each Unlock method fires its events only on the transition from locked to unlocked, so
	/// repeated calls are harmless.
	/// </summary>
	public void UnlockPlatform()
	{
		if(!isPlatformUnlocked)
		{
			isPlatformUnlocked = true;
			NoxBlox.onUnlockedPlatform?.Invoke();
			SomethingUnlocked();
		}
	}

	public void UnlockWallJump()
	{
		if(!isWallJumpUnlocked)
		{
			isWallJumpUnlocked = true;
			NoxBlox.onUnlockedWallJump?.Invoke();
			SomethingUnlocked();
		}
	}

	public void UnlockSocketRotation()
	{
		if(!isSocketRotationUnlocked)
		{
			isSocketRotationUnlocked = true;
			NoxBlox.onUnlockedSocketRotation?.Invoke();
			SomethingUnlocked();
		}
	}

	public void UnlockFreeMove()
	{
		if(!isFreeMoveUnlocked)
		{
			isFreeMoveUnlocked = true;
			NoxBlox.onUnlockedFreeMove?.Invoke();
			SomethingUnlocked();
		}
	}

	public void UnlockRotoblox()
	{
		if(!isRotobloxUnlocked)
		{
			isRotobloxUnlocked = true;
			NoxBlox.onUnlockedRotoblox?.Invoke();
			SomethingUnlocked();
		}
	}

	/// <summary>
	/// Counts the five flags and raises onFullBloxUnlock when all are set. Flags set from the save
	/// in Start bypass this method, so no events fire for them.
	/// </summary>
	void SomethingUnlocked()
	{
		onSomethingUnlocked?.Invoke();

		int count = 0;
		if(isRotobloxUnlocked) 			count++;
		if(isSocketRotationUnlocked) 	count++;
		if(isFreeMoveUnlocked) 			count++;
		if(isWallJumpUnlocked) 			count++;
		if(isPlatformUnlocked)			count++;

		if(count == 5) onFullBloxUnlock?.Invoke();

	}

	public bool IsAnyBloxFeatureUnlocked()
	{
		return isRotobloxUnlocked
		|| isSocketRotationUnlocked
		|| isFreeMoveUnlocked
		|| isWallJumpUnlocked
		|| isPlatformUnlocked;
	}

	/// <summary>
	/// Both cases play the same sound; only a blocked respawn also triggers the camera-shake
	/// animation.
	/// </summary>
	void NotifyOfFailedAttemptToSpawnBlox(bool isFromSpawnBlocker)
	{
		if(isFromSpawnBlocker)
		{
			// Shake camera.
			if (camAnim != null)
			{
				camAnim.SetTrigger(BLOX_FAIL_SPAWN_ANIM_TRIGGER);
			}

			Singletons.audio.PlaySound("Blox_FailSpawn");
		}
		else // Socket was unavailable so no spawn.
		{
			Singletons.audio.PlaySound("Blox_FailSpawn");
		}
	}

	/// <summary>
	/// While forcing is on, the value passed here replaces the direction argument of every Spin
	/// call in the RotoBlox and Shield handlers. StopForcingSpinDirection only clears the flag, and
	/// forceClockwiseSpin keeps its last value.
	/// </summary>
	public void ForceSpinDirection(bool clockwise)
	{
		isForcingSpinDirection = true;
		forceClockwiseSpin = clockwise;
	}

	public void StopForcingSpinDirection()
	{
		isForcingSpinDirection = false;
	}
}
