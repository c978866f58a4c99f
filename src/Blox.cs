/*
 * Drives one spawnable block that the Nox character can summon in several control modes: trailing
 * under Nox as a platform, hovering beside Nox as a shield, steered by input in free control,
 * spun, or left as a static block that can snap onto tagged targets. The Activate methods check
 * for a charge and spend it through Spawn. After that, OnTick runs on the update loop chosen by
 * isFixedUpdate and sends each tick to the update method for the current mode. UnSpawn hides the
 * block, reparents it and sets the mode back to Nothing. The controlMode setter is where the
 * rigidbody switches between kinematic and dynamic, where navigation movability is refreshed and
 * where onControlModeChanged is raised. Charges refill when Nox stands on ground that is not the
 * block.
 */
using Camera2D;
using TelmeTra.CharacterNavigation;
using DG.Tweening;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Blox : MonoBehaviour
{
	public delegate void LastSnappableUnsnappedHandler( Blox blox, Vector2 position );
	/// <summary>
	/// Payload of onInteraction, tying the current block to the object it touched and to the kind
	/// and mode of that contact.
	/// </summary>
	public class Interaction
	{
		public Blox         blox;
		public object       target;
		public EInteractionTarget  type;
		public EInteractionMode  interaction;
	}

	#region EVENTS

	/// <summary>
	/// Raised by the controlMode setter with the old mode first and the new mode second, and only
	/// when the mode actually changes.
	/// </summary>
	public static event Action<BloxControlMode, BloxControlMode> onControlModeChanged;
    public static event Action<Interaction> onInteraction;

	/// <summary>
	/// Raised from UpdateChargeAsset with the charge count after each spend, refund or refill.
	/// </summary>
	public event Action<int> onChargesCountChanged;

	public event Action onRecharge;
	public event Action onUnspawn;
	public event Action<BloxControlMode> onSpawn;
	public event Action onDeactivateFreeControl;

	/// <summary>
	/// Drops the notification when the global block or its Blox component is not set up, when the
	/// target is null, or when the type or mode is None, so listeners never see an incomplete
	/// Interaction.
	/// </summary>
	public static void NotifyOfInteraction( object target, EInteractionTarget type, EInteractionMode mode )
	{
		if( Singletons.noxBlox == null || Singletons.noxBlox.blox == null )
			return;
		if( target == null || type == EInteractionTarget.None || mode == EInteractionMode.None )
			return;
		onInteraction.SafeInvoke( new Interaction{ blox = Singletons.noxBlox.blox, target = target, type = type, interaction = mode } );
	}

    #endregion

    #region CONSTANTS

	public const string ANIM_ACTIVATION_TRIGGER = "Activate";
	public const string ANIM_FREE_MODE_PARAM 	= "IsFreeMode";
	public const string ANIM_COUNTDOWN_START_TRIGGER = "CountdownStart";
	public const string ANIM_COUNT_DOWN_END_TRIGGER = "CountdownEnd";
	public const string ANIM_CHARGE_COUNT_PARAM = "ChargeCount";
	public const string ANIM_STATIC_SPIN_PARAM = "IsStaticSpin";
	public const string ANIM_SPIN_CLOCKWISE_PARAM = "IsSpinningCW";
	public const string ANIM_SPIN_TRIGGER = "Spin";

	public const string COUTNDOWN_ANIM_STATE_NAME = "NoxBlocCountDown";
	public const int COUNTDOWN_ANIM_LAYER = 0;

	/// <summary>
	/// Vertical gap between Nox's position and the top of the platform; GetBestPlatformPos adds the
	/// collider's half height to it.
	/// </summary>
	const float PLATFORM_DISTANCE_Y = 1f;

	/// <summary>
	/// Modes that run the rigidbody as kinematic; any other mode gets a dynamic body. Snapping is
	/// in both lists, so a snapping block is kinematic but still marked movable for navigation.
	/// </summary>
	static readonly BloxControlMode[] KINEMATIC_MODES  		= { BloxControlMode.Snapping, BloxControlMode.StaticBlock, BloxControlMode.StaticSpin };
	/// <summary>
	/// Modes whose navigation area is reported as movable; see IsMobileMode and the controlMode
	/// setter.
	/// </summary>
	static readonly BloxControlMode[] MOVABLE_MODES 		= { BloxControlMode.Platform, BloxControlMode.Shield, BloxControlMode.Snapping, BloxControlMode.FreeControl, BloxControlMode.RotoBlox };

	#endregion

	public static bool IsMobileMode( BloxControlMode mode )
	{
		return MOVABLE_MODES.Contains( mode );
	}

	public bool isFixedUpdate = true;

	/// <summary>
	/// Charges available per refill. Spawn decrements this with no lower bound, so every Activate
	/// method and Spin check it for zero or less first. Start copies the inspector value as the
	/// refill target.
	/// </summary>
	[Header("Charges")]
	public int chargeCount 		= 3;
	/// <summary>
	/// Length of the cooldown that UnSpawn(true) starts. canRespawn and Spin both wait on it,
	/// unless Spin is told to skip it.
	/// </summary>
	public float cooldownTime 	= 0.25f;

	[Header("Free move")]
	public float initialForce 				= 200.0f;
	public float freeMoveAcceleration 		= 0.15f;
	public float freeMoveMaxSpeed 			= 4.0f;
	public float breakForce 				= 0.4f;
	public float freeMoveDuration 			= 10.0f;
	public float dragForceOnExitFreeControl = 25.0f;

	/// <summary>
	/// Velocity delta built during one free-control tick and then added to the body.
	/// FreeControlUpdate resets it to zero at the start of every tick, so it never carries over
	/// between ticks.
	/// </summary>
	[HideInInspector]
	public Vector2 velocity;
	/// <summary>
	/// True while movement input is strong enough to count and speed is below the cap; SetBodyDrag
	/// removes drag only while this holds.
	/// </summary>
	bool isAddingFreeMoveVelocity;
	float defaultDrag;
	float freeMoveStartTime;
	/// <summary>
	/// Assigned nowhere in the code shown.
	/// </summary>
	float freeMoveEndAnimLength;

	[Header("Shield")]
	public float shieldSpawnDistance 		= 1.0f;
	public float shieldVerticalOffset 		= 0.6f;
	public float shieldVerticalLeading 		= 0.15f;
	public float shieldStopDelay 			= 0.15f;
	public float shieldSnapBackSpeed 		= 5.0f;

	/// <summary>
	/// Side the shield sits on. It is stored by CanSpawnAsShield, so that call must come before
	/// ActivateShield.
	/// </summary>
	Vector2 shieldDirection;
	TimerWrapper shieldTimer;

	[HideInInspector]
	public Vector2 dashDirection;
	float dashStartTime;

	[Header("Platform")]
	public float platformForwardOffset 		= 0.2f;
	public float platformStopDelay 			= 0.15f;
	public float platformSnapSpeed 			= 5.0f;

	/// <summary>
	/// Divisor in SnapUpdate: each tick moves the block by the remaining distance divided by this
	/// value.
	/// </summary>
	[Header("Snap")]
	public float nbFramesToReachSnap;

	/// <summary>
	/// When false, OnPlayerDeath leaves the block in place while a controlling snappable holds it.
	/// </summary>
	[HideInInspector] public bool canUnsnapOnDeath = true;

	/// <summary>
	/// Reference count behind canBeMovedWhileStatic: each true adds one, each false removes one,
	/// floored at zero.
	/// </summary>
	int numStaticMovers;

	/// <summary>
	/// Reference count behind canRespawn. Setting canRespawn to false adds a blocker and setting it
	/// to true removes one, floored at zero.
	/// </summary>
	int numRespawnBlockers;

	BloxControlMode 	internalControlMode;

	GameObject 			bloxAsset;
	Bounds 				cachedBounds;

	float 				highestPlatformYReached;
	bool 				hasPlatformTouchedNox;
	TimerWrapper 		platformTimer;
	Animator 			bloxAnim;

	int 				defaultChargeCount;

	Transform 			snapTo;
	bool 				reachedSnapPosition;
	CollisionProxy 		snappingSensor;
	List<BloxSnappable> currentSnappables = new List<BloxSnappable>();
	BloxSnappable 		snappableControlling;
	TimerWrapper 		unsnapTimer;

	/// <summary>
	/// World and local z captured in Start. The position setters write these values back so that
	/// moving in 2D never changes depth.
	/// </summary>
	float 				bloxZ, bloxLocalZ;
	/// <summary>
	/// Parent the block returns to on UnSpawn. Spawn clears the parent so the block moves in world
	/// space.
	/// </summary>
	Transform 			bloxParent;

	/// <summary>
	/// Drag-based slowdown started when leaving free control. It is cancelled whenever the body
	/// changes kinematic state again, or on UnSpawn.
	/// </summary>
	UnhandledOperation.Wrapper<AsyncOperation> dragOp;
	AsyncOperation 		spinOp;
	TimerWrapper 		cooldownTimer;

#region Properties

	/// <summary>
	/// Lets other code stack requests to keep the navigation area movable in non-movable modes. A
	/// true request only forces the area movable right away. Releasing requests takes effect on the
	/// next mode change, where the setter recomputes movability.
	/// </summary>
	public bool canBeMovedWhileStatic
	{
		get
		{
			return numStaticMovers > 0;
		}

		set
		{
			if( value )
			{
				++numStaticMovers;
				if( !MOVABLE_MODES.Contains( controlMode ) )
					navArea.MakeMovable();
			}
			else if( ( --numStaticMovers ) < 0 )
				numStaticMovers = 0;
		}
	}

	/// <summary>
	/// True only when no blockers remain and the respawn cooldown is not running. A false request
	/// must be paired with a true request to lift the block.
	/// </summary>
	public bool canRespawn
	{
		get
		{
			return ( numRespawnBlockers <= 0 ) && !cooldownTimer.IsRunningSafe();
		}

		set
		{
			if( value )
			{
				if( ( --numRespawnBlockers ) < 0 )
					numRespawnBlockers = 0;
			}
			else
				++numRespawnBlockers;
		}
	}

	public BloxSpawnMode 	initialSpawnMode{ get; private set; }

	public BloxControlMode controlMode
	{
		get
		{
			return internalControlMode;
		}
		// Order matters here. Body type and drag are changed using the old mode before it is
		// replaced. For example, FreeControl to StaticBlock makes the body kinematic and then
		// slows it with dragForceOnExitFreeControl, while Platform to StaticBlock just zeroes the
		// velocity. A change between two kinematic modes, or between two dynamic modes, leaves the
		// body untouched.
		set
		{
			if( value != internalControlMode )
			{
				if( !KINEMATIC_MODES.Contains( value ) && KINEMATIC_MODES.Contains( internalControlMode ) )
				{
					dragOp.SafeCancel();
					body.bodyType = RigidbodyType2D.Dynamic;
				}
				else if( KINEMATIC_MODES.Contains( value ) && !KINEMATIC_MODES.Contains( internalControlMode ) )
				{
					body.bodyType = RigidbodyType2D.Kinematic;
					dragOp.SafeCancel();

					if( internalControlMode == BloxControlMode.FreeControl )
						dragOp = body.SlowDownWithDrag( dragForceOnExitFreeControl );
					else
						body.velocity = Vector2.zero;
				}

				// navArea is checked for null here because it is only filled in Start.
				if( navArea != null )
					navArea.SetMovable( canBeMovedWhileStatic || MOVABLE_MODES.Contains( value ) );

				var oldMode = internalControlMode;
                
				internalControlMode = value;
				bloxAnim.SetBool( ANIM_STATIC_SPIN_PARAM, internalControlMode == BloxControlMode.StaticSpin );

				onControlModeChanged.SafeInvoke( oldMode, internalControlMode );
			}
		}
	}

	/// <summary>
	/// World-space 2D position. The setter keeps z at bloxZ.
	/// </summary>
	Vector2 bloxPosition
	{
		get
		{ 
			return transform.position;
		}
		set
		{	
			Vector3 posCpy = value;
			posCpy.z = bloxZ;
			transform.position = posCpy;
		}
	}

	/// <summary>
	/// Local position measured from a point 1.5 units above the parent's origin. For example,
	/// setting zero places the transform at local (0, 1.5, bloxLocalZ).
	/// </summary>
	Vector2 bloxLocalPosition
	{
		get
		{ 
			return transform.localPosition - Vector3.up * 1.5f;
		}
		set
		{
			Vector3 posCpy = value + Vector2.up * 1.5f;
			posCpy.z = bloxLocalZ;
			transform.localPosition = posCpy;
		}
	}

	public bool isNoxCurrentlyOnTop
	{
		get
		{
			return Singletons.noxController.IsTouchingGround() && Singletons.noxController.IsTouchingBlox();
		}
	}

	float spawnTime;

	public float GetLastSpawnTime()
	{
		return spawnTime;
	}
#endregion

	public Rigidbody2D 						body { get; private set; }
	public BloxDynamicArea 					navArea { get; private set; }
	public Camera2D.Actor 					actor { get; private set; }
	public Collider2D 						cachedCollider2D { get; private set; }

	/// <summary>
	/// The timers and operations are built in Awake so they exist before Start, and before any
	/// other script's Start, can cancel or query them.
	/// </summary>
	void Awake()
	{
		platformTimer 		= new TimerWrapper();
		shieldTimer 		= new TimerWrapper();
		unsnapTimer 		= new TimerWrapper();
		dragOp 				= new UnhandledOperation.Wrapper<AsyncOperation>();
		// The spin operation runs InitSpin once, then TickSpin each tick until it returns true,
		// then FinishSpin. It runs on the same fixed or per-frame loop as OnTick.
		spinOp 				= new AsyncOperation( InitSpin, TickSpin, FinishSpin, isFixedUpdate, true );
		cooldownTimer 		= new TimerWrapper();
		spinCycleAnimWaitOp	= new UnhandledOperation.Wrapper();
	}

	void Start()
	{
		canRespawn = true;
		canUnsnapOnDeath = true;

		cachedCollider2D 		= GetComponent<Collider2D>();
		body 					= GetComponent<Rigidbody2D>();
		navArea 				= GetComponent<BloxDynamicArea>();
		actor 					= GetComponent<Camera2D.Actor>();

		numStaticMovers 		= 0;
		numRespawnBlockers		= 0;
		initialSpawnMode		= BloxSpawnMode.None;
		controlMode 			= BloxControlMode.Nothing;
		cachedBounds 			= cachedCollider2D.bounds;
		// Depth is captured before bloxLocalPosition is written, so the block's authored z is the
		// one that gets kept.
		bloxZ 					= transform.position.z;
		bloxLocalZ 				= transform.localPosition.z;
		bloxLocalPosition 		= Vector3.zero;
		defaultDrag 			= body.drag;
		bloxParent				= transform.parent;

		defaultChargeCount 		= chargeCount;
		canMoveDuringSpin 		= true;

		// One spin instance is created up front and reused. It is a separate dynamic body that
		// stands in for the block during a moving spin, and it stays inactive between spins.
		spinInstance 			= Instantiate( spinPrefab, transform.position, Quaternion.identity ) as GameObject;
		spinInstAnimator 		= spinInstance.GetComponentInHierarchy<Animator>();
		spinInstCollider 		= spinInstance.GetComponentInHierarchy<Collider2D>();
		spinInstBody 			= spinInstance.GetComponentInHierarchy<Rigidbody2D>();
		spinInstNavArea 		= spinInstance.GetComponentInHierarchy<BloxSpinInstanceDynamicArea>();

		spinInstNavArea.MakeMovable();

		spinInstBody.bodyType 	= RigidbodyType2D.Dynamic;
		spinInstBody.drag 		= defaultDrag;

		// Remembers the spin layer's starting state so FinishSpin can rewind the instance's
		// animator before hiding it.
		spinInstInitialAnimHash 	= spinInstAnimator.GetCurrentAnimatorStateInfo( SPIN_ANIM_LAYER ).fullPathHash;

		spinInstance.SetActive( false );

		// The visual asset is found by name as a sibling under the block's parent. Spawn and
		// UnSpawn move it in and out of that parent together with the block.
		bloxAsset 				= transform.parent.Find("NoxBloc").gameObject;
		bloxAnim				= bloxAsset.GetComponent<Animator>();
		numSpinBlockers			= 0;

		// Starts hidden, disabled and parented, with the mode set to Nothing, before any tick or
		// Nox event is subscribed.
		UnSpawn();

		// The block listens to only one of the two update loops, and GetTimeType returns the
		// matching timer type so its timers use the same clock.
		if( isFixedUpdate )
			Singletons.gameUpdate.onFixedUpdate += OnTick;
		else
			Singletons.gameUpdate.onUpdate += OnTick;

		Singletons.noxState.onDeath += OnPlayerDeath;
		Singletons.noxController.onTouchGround += OnNoxTouchedGround;
		Singletons.noxController.onTouchBlox += OnNoxTouchedBlox;
	}

	void OnDestroy()
	{
		platformTimer.SafeCancel();
		shieldTimer.SafeCancel();
		unsnapTimer.SafeCancel();
		dragOp.SafeCancel();
		spinOp.SafeCancel();
		cooldownTimer.SafeCancel();
		spinCycleAnimWaitOp.SafeCancel();

		if( Singletons.noxState != null )
			Singletons.noxState.onDeath -= OnPlayerDeath;
		
		if( Singletons.noxController != null )
		{
			Singletons.noxController.onTouchGround -= OnNoxTouchedGround;
			Singletons.noxController.onTouchBlox -= OnNoxTouchedBlox;
		}

		// Both handlers are removed because which one was added depends on isFixedUpdate; removing
		// a handler that was never added does nothing.
		if( Singletons.gameUpdate != null )
		{
			Singletons.gameUpdate.onFixedUpdate -= OnTick;
			Singletons.gameUpdate.onUpdate -= OnTick;
		}
	}

	/// <summary>
	/// The block stays only when it is held by a controlling snappable and canUnsnapOnDeath is
	/// false. Either way the cooldown is cleared and charges are refilled.
	/// </summary>
	void OnPlayerDeath()
	{
		if( canUnsnapOnDeath || snappableControlling == null )
			UnSpawn();

		cooldownTimer.SafeCancel();
		ResetCharge();
	}

	public GameUpdate.ETimerType GetTimeType()
	{
		return isFixedUpdate ? GameUpdate.ETimerType.FixedTime : GameUpdate.ETimerType.Time;
	}

	/// <summary>
	/// A block whose navigation bounds leave the navigation grid is unspawned immediately. Charges
	/// refill whenever Nox is grounded on something other than the block. Only the platform,
	/// shield, free-control and snapping modes need per-tick work.
	/// </summary>
	void OnTick( float dt )
	{
		if( !NavData.Instance.IsInNavigationGrid( navArea.area.GetBounds() ) )
		{
			UnSpawn();
			return;
		}

		if( Singletons.noxController.IsTouchingGround() && !isNoxCurrentlyOnTop )
			ResetCharge();

		switch ( controlMode )
		{
			case BloxControlMode.Platform:
				PlatformUpdate( dt );
				break;

			case BloxControlMode.Shield:
				ShieldUpdate( dt );
				break;

			case BloxControlMode.FreeControl:
				FreeControlUpdate( dt );
				break;

			case BloxControlMode.Snapping:
				SnapUpdate( dt );
				break;
		}
	}

	void OnNoxTouchedGround()
	{
		if( !isNoxCurrentlyOnTop )
			ResetCharge();
	}

	/// <summary>
	/// Nox landing on a platform or touching a shield turns it into a static block after the mode's
	/// stop delay.
	/// </summary>
	void OnNoxTouchedBlox()
	{
		if( controlMode == BloxControlMode.Shield )
			DeactivateShield();
		else if( controlMode == BloxControlMode.Platform )
		{
			hasPlatformTouchedNox = true;
			DeactivatePlatform();
		}
	}

	void OnTriggerEnter2D( Collider2D col )
	{
		HandleCollisionEnter( col );
	}

	void OnCollisionEnter2D( Collision2D col )
	{
		HandleCollisionEnter( col.collider );
	}

	/// <summary>
	/// Trigger and solid contacts both go to StartSnap, which ignores everything except snap-tagged
	/// colliders during free control.
	/// </summary>
	void HandleCollisionEnter( Collider2D col )
	{
		StartSnap( col );
	}

#region Spinning

	public static event Action<bool> onSpinAnimStarted;
	public static event Action<bool> onSpinAnimFinished;

	public bool isSpinning{ get; private set; }
	public bool isSpinningClockwise{ get; private set; }
	public bool canMoveDuringSpin{ get; set; }

	/// <summary>
	/// With a capacity of one, a new queued spin replaces any spin already waiting.
	/// </summary>
	const int SPIN_QUEUE_SIZE = 1;
	const int SPIN_ANIM_LAYER = 1;
	const string SPIN_ANIM_LAYER_NAME = "Spin";
	const string SPIN_CLOCKWISE_ANIM_STATE = "Spin.NoxBlocSpinCW";
	const string SPIN_COUNTER_CLOCKWISE_ANIM_STATE = "Spin.NoxBlocSpinCCW";
	const string SPIN_CLOCKWISE_STATIC_ANIM_STATE = "Spin.NoxBlocStaticSpinCW";
	const string SPIN_COUNTER_CLOCKWISE_STATIC_ANIM_STATE = "Spin.NoxBlocStaticSpinCCW";

	static readonly int SPIN_CLOCKWISE_ANIM_HASH 					= Animator.StringToHash( SPIN_ANIM_LAYER_NAME + "." + SPIN_CLOCKWISE_ANIM_STATE );
	static readonly int SPIN_COUNTER_CLOCKWISE_ANIM_HASH 			= Animator.StringToHash( SPIN_ANIM_LAYER_NAME + "." + SPIN_COUNTER_CLOCKWISE_ANIM_STATE );
	static readonly int SPIN_CLOCKWISE_STATIC_ANIM_HASH 			= Animator.StringToHash( SPIN_ANIM_LAYER_NAME + "." + SPIN_CLOCKWISE_STATIC_ANIM_STATE );
	static readonly int SPIN_COUNTER_CLOCKWISE_STATIC_ANIM_HASH 	= Animator.StringToHash( SPIN_ANIM_LAYER_NAME + "." + SPIN_COUNTER_CLOCKWISE_STATIC_ANIM_STATE );

	/// <summary>
	/// Impulse size for a moving spin. TickSpin applies it right or left once the spin animation
	/// state is entered.
	/// </summary>
	[SerializeField] float spinMoveForce = 100000.0f;
    [Header("Spinning")]
    [SerializeField] GameObject spinPrefab;
    GameObject 					spinInstance;
	Animator 					spinInstAnimator;
	Rigidbody2D 				spinInstBody;
    Collider2D                  spinInstCollider;
    BloxSpinInstanceDynamicArea spinInstNavArea;
	int 						spinInstInitialAnimHash;

	bool 						hasEnteredSpinAnim;
	bool 						waitOneFrameForSpin;
	int 						spinAnimHash;
	Animator 					currentSpinOpAnimator;
	Rigidbody2D 				currentSpinOpBody;
	UnhandledOperation.Wrapper 	spinCycleAnimWaitOp;

	Queue<bool> queuedSpins = new Queue<bool>( SPIN_QUEUE_SIZE );

	int numSpinBlockers;

	/// <summary>
	/// Stackable block on spinning, counted like canRespawn. When the last blocker is released, the
	/// waiting spin, if any, is started without re-queueing.
	/// </summary>
	public bool canSpin
	{
		get
		{
			return numSpinBlockers <= 0;
		}
		set
		{
			if( value )
			{
				if( ( --numSpinBlockers ) < 0 )
					numSpinBlockers = 0;

				if( canSpin && queuedSpins.Count > 0 )
					Spin( queuedSpins.Dequeue(), false );
			}
			else
				++numSpinBlockers;
		}
	}

	/// <summary>
	/// StaticSpin animates the block itself in place. Every other mode hides the block and its
	/// navigation area and activates the spin instance at the block's position. The expected
	/// animator state hash is built from the chosen animator's layer 1 name so TickSpin can
	/// recognise when the state is entered.
	/// </summary>
	void InitSpin()
	{
		isSpinning 			= true;

		waitOneFrameForSpin = true;
		hasEnteredSpinAnim 	= false;
		
		if( controlMode == BloxControlMode.StaticSpin )
		{
			currentSpinOpAnimator 	= bloxAnim;
			currentSpinOpBody 		= body;
			spinAnimHash 			= Animator.StringToHash( currentSpinOpAnimator.GetLayerName( 1 ) + "." + ( isSpinningClockwise ? SPIN_CLOCKWISE_STATIC_ANIM_STATE : SPIN_COUNTER_CLOCKWISE_STATIC_ANIM_STATE ) );
			bloxAnim.SetBool( ANIM_SPIN_CLOCKWISE_PARAM, isSpinningClockwise );
			bloxAnim.SetTrigger( ANIM_SPIN_TRIGGER );
		}
		else
		{
			HideDuringSpin();
			spinInstance.transform.position = transform.position;
			spinInstance.SetActive( true );
			currentSpinOpAnimator 	= spinInstAnimator;
			currentSpinOpBody 		= spinInstBody;
			spinAnimHash 			= Animator.StringToHash( currentSpinOpAnimator.GetLayerName( 1 ) + "." + ( isSpinningClockwise ? SPIN_CLOCKWISE_ANIM_STATE : SPIN_COUNTER_CLOCKWISE_ANIM_STATE ) );
		}

		currentSpinOpAnimator.SetBool( ANIM_SPIN_CLOCKWISE_PARAM, isSpinningClockwise );
		currentSpinOpAnimator.SetTrigger( ANIM_SPIN_TRIGGER );
	}

	/// <summary>
	/// Outside a moving spin this just starts a new spin. During one, the trigger is set right away
	/// unless the spin layer is inside one of the four spin states; in that case it is set once
	/// that animation cycle finishes. Calls that arrive while a cycle wait is pending are ignored.
	/// </summary>
	public void SetSpinAnimTrigger( bool isClockwise )
	{
		if( controlMode == BloxControlMode.StaticSpin || !isSpinning )
		{
			Spin( isClockwise, true );
			return;
		}

		if( currentSpinOpAnimator == null )
			return;

		if( spinCycleAnimWaitOp.IsRunningSafe() )
			return;

		System.Action onAnimCycleFinished =
		() => 
		{
			currentSpinOpAnimator.SetBool( ANIM_SPIN_CLOCKWISE_PARAM, isClockwise );
			currentSpinOpAnimator.SetTrigger( ANIM_SPIN_TRIGGER );
		};

		spinCycleAnimWaitOp.SafeCancel();

		AnimatorStateInfo stateInfo = currentSpinOpAnimator.GetCurrentAnimatorStateInfo( SPIN_ANIM_LAYER );
		if( stateInfo.fullPathHash == SPIN_CLOCKWISE_ANIM_HASH || 
			stateInfo.fullPathHash == SPIN_COUNTER_CLOCKWISE_ANIM_HASH ||
			stateInfo.fullPathHash == SPIN_CLOCKWISE_STATIC_ANIM_HASH || 
			stateInfo.fullPathHash == SPIN_COUNTER_CLOCKWISE_STATIC_ANIM_HASH )
			spinCycleAnimWaitOp.operation = currentSpinOpAnimator.WaitForAnimation( stateInfo.fullPathHash, SPIN_ANIM_LAYER, null, onAnimCycleFinished );
		else
			onAnimCycleFinished();
	}

	/// <summary>
	/// Returns true when the spin is over. The first tick is skipped so the animator can act on the
	/// trigger. The next ticks wait for the expected state, then fire the start event and the push.
	/// The spin ends when the layer leaves that state or its normalized time reaches 1, within
	/// 0.001.
	/// </summary>
	bool TickSpin( float deltaTime )
	{
		if( waitOneFrameForSpin )
		{
			waitOneFrameForSpin = false;
			return false;
		}

		if( !hasEnteredSpinAnim )
		{
			if( currentSpinOpAnimator.GetCurrentAnimatorStateInfo( SPIN_ANIM_LAYER ).fullPathHash == spinAnimHash )
			{
				hasEnteredSpinAnim = true;
				onSpinAnimStarted.SafeInvoke( isSpinningClockwise );
				
				if( controlMode != BloxControlMode.StaticSpin )
					Singletons.audio.PlaySound( "Blox_Spin" );
				
				if( controlMode != BloxControlMode.StaticSpin && canMoveDuringSpin )
				{
					currentSpinOpBody.velocity = Vector2.zero;
					currentSpinOpBody.drag = defaultDrag;
					currentSpinOpBody.AddForce( spinMoveForce * ( isSpinningClockwise ? Vector2.right : Vector2.left ), ForceMode2D.Impulse );
				}
			}

			return false;
		}

		AnimatorStateInfo stateInfo = currentSpinOpAnimator.GetCurrentAnimatorStateInfo( SPIN_ANIM_LAYER );

		bool hasExitedAnimState = stateInfo.fullPathHash != spinAnimHash;
			
		bool hasReachedEnd 		= stateInfo.normalizedTime.IsApproxOrMore( 1, 0.001f );

		return ( hasExitedAnimState || hasReachedEnd );
	}

	/// <summary>
	/// An uncancelled RotoBlox spin ends by unspawning the block. Any other ending shows the
	/// visuals again unless the mode is Nothing. Cancelling also drops the waiting spin. A normal
	/// finish starts the waiting spin, if there is one.
	/// </summary>
	bool FinishSpin( bool wasCanceled )
	{
		if( !wasCanceled && controlMode == BloxControlMode.RotoBlox )
			UnSpawn();
		else if( controlMode != BloxControlMode.Nothing )
			ShowVisuals();

		isSpinning = false;

		if( spinInstance.activeSelf )
			spinInstAnimator.Play( spinInstInitialAnimHash, SPIN_ANIM_LAYER, 0 );

		spinInstance.SetActive( false );

		onSpinAnimFinished.SafeInvoke( isSpinningClockwise );

		if( wasCanceled )
		{
			queuedSpins.Clear();
			return false;
		}

		if( controlMode == BloxControlMode.RotoBlox )
			controlMode = BloxControlMode.StaticBlock;

		if( queuedSpins.Count > 0 )
			Spin( queuedSpins.Dequeue(), false );

		return true;
	}

	/// <summary>
	/// A spin waits for the respawn cooldown like a respawn does, unless skipCooldown is set.
	/// </summary>
	public bool Spin( bool clockwise, bool queueIfCantSpin = true, bool skipCooldown = false )
	{
		// A non-static spin costs a charge: UnSpawn followed by Spawn(RotoBlox) spends it, and
		// with no charge left only the activation trigger plays. A refused spin may be queued. The
		// return value then says whether the queue fits the current charges; for example, with 0
		// charges the spin is queued but false is returned.
		if( canSpin && ( skipCooldown || !cooldownTimer.IsRunningSafe() ) )
		{
			if( controlMode != BloxControlMode.StaticSpin )
			{
				if( chargeCount <= 0 )
				{
					bloxAnim.SetTrigger( ANIM_ACTIVATION_TRIGGER );
					return false;
				}

				UnSpawn();
				Spawn( BloxControlMode.RotoBlox, false );
			}
			isSpinningClockwise = clockwise;

			// Reset lets a finished or cancelled operation run again from InitSpin.
			spinOp.Reset();
			spinOp.Run();

			return true;
		}
		
		if( queueIfCantSpin )
		{
			if( queuedSpins.Count >= SPIN_QUEUE_SIZE )
				queuedSpins.Dequeue();

			queuedSpins.Enqueue( clockwise );
			return queuedSpins.Count <= chargeCount;
		}

		return false;
	}

	public bool IsSpinInstance( Collider2D col )
	{
		return col == spinInstCollider;
	}

	public bool IsBloxInstanceSpinning( Collider2D col )
	{
		return IsSpinInstance( col ) || ( isSpinning && currentSpinOpAnimator == bloxAnim && col == cachedCollider2D );
	}

	/// <summary>
	/// Returns the spin instance's body only during a moving RotoBlox spin whose instance is
	/// active, has its navigation area initialised and has a body. In every other case it returns
	/// the block's own body. The next three lookups use the same rule with progressively fewer
	/// conditions.
	/// </summary>
	public Rigidbody2D GetActiveBody()
	{
		if( isSpinning && controlMode == BloxControlMode.RotoBlox && currentSpinOpAnimator == spinInstAnimator && spinInstance.activeSelf && spinInstNavArea.wasInit && spinInstBody != null )
			return spinInstBody;
		return body;
	}

	public Transform GetActiveTansform()
	{
		if( isSpinning && controlMode == BloxControlMode.RotoBlox && currentSpinOpAnimator == spinInstAnimator && spinInstance.activeSelf && spinInstNavArea.wasInit )
			return spinInstance.transform;
		return transform;
	}

	public Transform GetSpinningTransform()
	{
		if( isSpinning && currentSpinOpAnimator == spinInstAnimator && spinInstance.activeSelf && spinInstNavArea.wasInit )
			return spinInstance.transform;
		return transform;
	}

	public DynamicNavigationArea GetSpinningNavigationArea()
	{
		if( currentSpinOpAnimator == spinInstAnimator && spinInstance.activeSelf && spinInstNavArea.wasInit )
			return spinInstNavArea;
		return navArea;
	}

	/// <summary>
	/// Hides the global block's asset rather than this block's own field; these are the same only
	/// when this component is the global block.
	/// </summary>
	void HideDuringSpin()
	{
		navArea.Deactivate();
		Singletons.noxBlox.bloxAsset.Hide();
	}

#endregion

#region SHIELD

	/// <summary>
	/// Has a side effect: it stores the requested direction for the shield that ActivateShield is
	/// about to create.
	/// </summary>
	public bool CanSpawnAsShield( Vector2 direction )
	{
		shieldDirection = direction;

		return !Singletons.noxController.IsTouchingWall();
	}

	public bool ActivateShield()
	{
		if( chargeCount <= 0 )
		{
			bloxAnim.SetTrigger( ANIM_ACTIVATION_TRIGGER );
			return false;
		}

		// UnSpawn comes first so that the previous mode's cleanup runs before the new shield state
		// is set. The shield's x distance starts at shieldSpawnDistance with no vertical lead.
		UnSpawn();

		shieldTimer.SafeCancel();

		gameObject.layer = LayerMask.NameToLayer( ELayer.BLOX );

		isNoxAirborneAndMovingTowardsShield = false;

		xShieldCurrentDistance 	= shieldSpawnDistance;
		yShieldCurrentLead 		= 0.0f;

		initialSpawnMode	= BloxSpawnMode.None;
		// Runs while initialSpawnMode is still None, so the first position is placed before Spawn
		// shows the block.
		ShieldUpdate( isFixedUpdate ? Time.fixedDeltaTime : Time.deltaTime );
		Spawn( BloxControlMode.Shield );		

		return true;
	}

	public void DeactivateShield()
	{
		if( controlMode != BloxControlMode.Shield || shieldTimer.IsRunningSafe() )
			return;

		// Switches to a static block after shieldStopDelay. A second call while the timer runs
		// changes nothing, so the delay is not restarted.
		shieldTimer.StartAutoTimer( shieldStopDelay, () => { controlMode = BloxControlMode.StaticBlock; }, false, GetTimeType() );
	}

	/// <summary>
	/// Shield tracking state: whether Nox is airborne and heading toward the shield side, plus the
	/// eased horizontal distance and vertical lead used by GetBestShieldPos.
	/// </summary>
	bool 	isNoxAirborneAndMovingTowardsShield;
	float 	xShieldCurrentDistance;
	float 	yShieldCurrentLead;

	void ShieldUpdate( float dt )
	{
		if( initialSpawnMode == BloxSpawnMode.None )
		{			
			Vector3 endPos;
			if( !GetBestShieldPos( dt, out endPos ) )
				return;

			bloxPosition = endPos;
		}
		else
		{
			// Once Nox stands on the shield, it becomes static at once and any pending stop timer
			// is dropped.
			if( Singletons.noxController.IsTouchingBlox() )
			{
				shieldTimer.SafeCancel();
				controlMode = BloxControlMode.StaticBlock;
				return;
			}

			// Zero horizontal velocity counts as moving right. While Nox is airborne and heading
			// toward the shield side, the distance follows the real gap, so the shield holds its
			// x.
			isNoxAirborneAndMovingTowardsShield 	= Singletons.noxController.isAirborne
												&& ( Singletons.noxController.velocity.x >= 0.0f ) == ( shieldDirection.x >= 0.0f );
			if( isNoxAirborneAndMovingTowardsShield )
				xShieldCurrentDistance = Mathf.Abs( bloxPosition.x - Singletons.noxController.transform.position.x );
			else if( !xShieldCurrentDistance.IsApproxEqual( shieldSpawnDistance, 0.001f ) )
			{
				// Otherwise the distance eases back to shieldSpawnDistance at shieldSnapBackSpeed
				// units per second and never overshoots. For example, with spawn 1.0, current 1.5,
				// speed 5 and dt 0.02, the step is 0.1 and the distance becomes 1.4.
				float distanceDiff 		= shieldSpawnDistance - xShieldCurrentDistance;
				float distanceChg 		= ( shieldSnapBackSpeed * dt );
				if( distanceDiff < 0.0f )
				{
					if( distanceDiff < -distanceChg )
						xShieldCurrentDistance -= distanceChg;	
					else
						xShieldCurrentDistance = shieldSpawnDistance;
				}
				else if( distanceDiff > distanceChg )
					xShieldCurrentDistance += distanceChg;
				else
					xShieldCurrentDistance = shieldSpawnDistance;
			}

			float endVerticalLead;
			// Vertical lead aims above or below by the leading amount plus the global modifier,
			// depending on whether Nox rises or falls faster than 0.1.
			if( Singletons.noxController.velocity.y > 0.1f )
				endVerticalLead =  shieldVerticalLeading + BloxLeadingTweaker.s_CurrentVerticalModifier;
			else if( Singletons.noxController.velocity.y < -0.1f )
				endVerticalLead = -( shieldVerticalLeading + BloxLeadingTweaker.s_CurrentVerticalModifier );
			else
				endVerticalLead = 0.0f;

			// The step doubles when the lead flips sign. For example, going from 0.15 to a target
			// of -0.15 with a base step of 0.1 moves by 0.2, to -0.05.
			float chgApplied 		= shieldSnapBackSpeed * dt;
			if( !yShieldCurrentLead.IsApproxEqual( 0.0f, 0.001f ) && !endVerticalLead.IsApproxEqual( 0.0f, 0.001f ) && ( yShieldCurrentLead >= 0.0f ) != ( endVerticalLead >= 0.0f ) )
				chgApplied 			*= 2.0f;
			float diff 				= endVerticalLead - yShieldCurrentLead;
			if( diff < 0.0f )
			{
				if( diff < -chgApplied )
					yShieldCurrentLead -= chgApplied;
				else
					yShieldCurrentLead = endVerticalLead;
			}
			else if( diff > chgApplied )
				yShieldCurrentLead += chgApplied;
			else
				yShieldCurrentLead = endVerticalLead;
			
			Vector3 endPos;
			if( !GetBestShieldPos( dt, out endPos ) )
				return;

			bloxPosition = endPos;
		}
	}

	/// <summary>
	/// Places the shield beside Nox on the stored side at the eased distance, and above Nox by the
	/// fixed offset plus the eased lead. It keeps the block's own z and always succeeds.
	/// </summary>
	bool GetBestShieldPos( float dt, out Vector3 pos )
	{
		pos = Singletons.noxController.transform.position;

		if( shieldDirection.x >= 0.0f )
			pos.x += xShieldCurrentDistance;
		else
			pos.x -= xShieldCurrentDistance;
		
		pos.y += shieldVerticalOffset + yShieldCurrentLead;
		pos.z = transform.position.z;

		return true;
	}

#endregion

#region PLATFORM

	/// <summary>
	/// A platform can only be created while Nox is off the ground.
	/// </summary>
	public bool CanSpawnAsPlatform()
	{
		return !Singletons.noxController.IsTouchingGround();
	}

	public bool ActivatePlatform()
	{
		if( chargeCount <= 0 )
		{
			bloxAnim.SetTrigger( ANIM_ACTIVATION_TRIGGER );
			return false;
		}

		UnSpawn();

		platformTimer.SafeCancel();

		// float.MinValue lets the first placed height become the lowest height the platform can
		// hold.
		highestPlatformYReached = float.MinValue;
		hasPlatformTouchedNox 	= false;
		xPlatformCurrentLead 	= 0.0f;

		PlatformUpdate( isFixedUpdate ? Time.fixedDeltaTime : Time.deltaTime );
		Spawn( BloxControlMode.Platform );

		return true;
	}

	public void DeactivatePlatform()
	{
		if( controlMode != BloxControlMode.Platform || platformTimer.IsRunningSafe() )
			return;

		// Switches to a static block after platformStopDelay, without restarting a timer that is
		// already running.
		platformTimer.StartAutoTimer( platformStopDelay, () => { controlMode = BloxControlMode.StaticBlock; }, false, GetTimeType() );
	}

	float xPlatformCurrentLead;

	void PlatformUpdate( float dt )
	{
		if( initialSpawnMode == BloxSpawnMode.None )
		{
			Vector3 endPos;
			if( !GetBestPlatformPos( dt, out endPos ) )
				return;

			bloxPosition = endPos;
		}
		else
		{
			// The first touch starts the stop delay. Until the delay runs out, the platform keeps
			// following horizontally at a fixed height.
			if( !hasPlatformTouchedNox && Singletons.noxController.IsTouchingBlox() )
			{
				hasPlatformTouchedNox 	= true;
				DeactivatePlatform();
			}

			// Because && binds tighter than ||, the platform turns static at once either when Nox
			// reaches ground before ever touching it, or whenever Nox touches a wall.
			if( !hasPlatformTouchedNox && Singletons.noxController.IsTouchingGround() || Singletons.noxController.IsTouchingWall() )
			{
				controlMode = BloxControlMode.StaticBlock;
				return;
			}

			// A jump off the platform freezes it immediately instead of waiting for the stop
			// delay.
			if( hasPlatformTouchedNox && Singletons.noxController.IsAddingJumpForce() )
			{
				platformTimer.SafeCancel();
				controlMode = BloxControlMode.StaticBlock;
				return;
			}

			Vector3 endPos;
			if( !GetBestPlatformPos( dt, out endPos ) )
			{
				platformTimer.SafeCancel();
				controlMode = BloxControlMode.StaticBlock;
				return;
			}

			// After the first touch, the height stays where it is. Before that, the platform only
			// ratchets upward, so it never drops below the highest point it has reached under a
			// falling Nox.
			if( hasPlatformTouchedNox )
				endPos.y = bloxPosition.y;
			else if( endPos.y < highestPlatformYReached )
				endPos.y = highestPlatformYReached;
			else
				highestPlatformYReached = endPos.y;
		
			bloxPosition = endPos;
		}
	}

	/// <summary>
	/// The target lead is the forward offset plus the global modifier plus this tick's horizontal
	/// travel. For example, vx 5, dt 0.02 and offset 0.2 give 0.3. The current lead moves toward it
	/// by platformSnapSpeed times dt, doubled on a direction flip. The platform sits below Nox by 1
	/// plus the collider's half height and always succeeds.
	/// </summary>
	bool GetBestPlatformPos( float dt, out Vector3 pos )
	{
		float endPlatformLead;
		if( Singletons.noxController.velocity.x > 0.1f )
			endPlatformLead = platformForwardOffset + BloxLeadingTweaker.s_CurrentHorizontalModifier + Singletons.noxController.velocity.x * dt;
		else if( Singletons.noxController.velocity.x < -0.1f )
			endPlatformLead = -( platformForwardOffset + BloxLeadingTweaker.s_CurrentHorizontalModifier ) + Singletons.noxController.velocity.x * dt;
		else
			endPlatformLead = 0.0f;

		float chgApplied = platformSnapSpeed * dt;

		if( !xPlatformCurrentLead.IsApproxEqual( 0.0f, 0.001f ) && !endPlatformLead.IsApproxEqual( 0.0f, 0.001f ) )
		{
			if( xPlatformCurrentLead < 0.0f )
			{
				if( endPlatformLead > 0.0f )
					chgApplied *= 2.0f;
			}
			else
			{
				if( endPlatformLead < 0.0f )
					chgApplied *= 2.0f;
			}
		}

		float diff = endPlatformLead - xPlatformCurrentLead;

		if( diff < 0.0f )
		{
			if( diff < -chgApplied )
				xPlatformCurrentLead -= chgApplied;
			else
				xPlatformCurrentLead = endPlatformLead;
		}
		else if( diff > chgApplied )
			xPlatformCurrentLead += chgApplied;
		else
			xPlatformCurrentLead = endPlatformLead;
		
		pos = Singletons.noxController.transform.position;

		pos.x += xPlatformCurrentLead;
		pos.y -= ( PLATFORM_DISTANCE_Y + cachedBounds.extents.y );
		pos.z = transform.position.z;

		return true;
	}

#endregion

#region FREE CONTROL

	/// <summary>
	/// The block is spawned before the velocity is set, so the controlMode setter has already made
	/// the body dynamic. Without input the launch goes straight up. The input is normalised, so the
	/// launch speed is always initialForce. The camera switches to follow the block, and the layer
	/// change stops it colliding with Nox.
	/// </summary>
	public bool ActivateFreeControl()
	{
		if( chargeCount <= 0 )
		{
			bloxAnim.SetTrigger( ANIM_ACTIVATION_TRIGGER );
			return false;
		}

		UnSpawn();

		Spawn( BloxControlMode.FreeControl );

		Singletons.saveGame.stats.GetBloxStats().AddFreeControlSpawn();

		freeMoveStartTime 	= isFixedUpdate ? Time.fixedTime : Time.time;
		var newVelocity 	= new Vector2( Singletons.inputController.GetRawInputQuick().GetAxisRaw( "MoveX" ), Singletons.inputController.GetRawInputQuick().GetAxisRaw( "MoveY" ) );
		newVelocity 		= (newVelocity.IsApproxEqual( Vector2.zero ) ? Vector2.up : newVelocity).normalized;
		velocity 			= newVelocity * initialForce;
		body.velocity 		+= velocity;

		Singletons.camera2d.SetMainActor( actor, 1.0f );

		gameObject.layer 	= LayerMask.NameToLayer( ELayer.BLOX_DONT_HIT_PLAYER );
		return true;
	}

	/// <summary>
	/// Adds to the free-control time statistic only when leaving free control, clamped between 0
	/// and freeMoveDuration. It always resets the mode to StaticBlock, restores drag and the BLOX
	/// layer, and gives the camera back to Nox. For this reason callers check the mode before
	/// calling it.
	/// </summary>
	public void DeactivateFreeControl()
	{
		if( controlMode == BloxControlMode.FreeControl )
		{
			float currentTime 	= isFixedUpdate ? Time.fixedTime : Time.time;
			float time 			= Mathf.Min( Mathf.Max( currentTime - freeMoveStartTime, 0 ), freeMoveDuration );
			Singletons.saveGame.stats.GetBloxStats().AddFreeControlTime( time );
		}

		controlMode 				= BloxControlMode.StaticBlock;
		isAddingFreeMoveVelocity 	= false;
		velocity 					= Vector2.zero;
		gameObject.layer 			= LayerMask.NameToLayer( ELayer.BLOX );
		
		SetBodyDrag();
		bloxAnim.SetTrigger( ANIM_COUNT_DOWN_END_TRIGGER );

		onDeactivateFreeControl.SafeInvoke();

		Singletons.camera2d.SetMainActor( Singletons.noxController.actor, 1.0f );
	}

	/// <summary>
	/// Each tick builds a fresh delta from acceleration plus braking and caps it by the remaining
	/// speed. Drag is set from the capped result before the countdown is checked, and the delta is
	/// added to the body last.
	/// </summary>
	void FreeControlUpdate( float dt )
	{
		velocity = Vector2.zero;

		CalculateVelocity();
		Brake();
		ClampVelocity();
		SetBodyDrag();
		UpdateTimer();

		body.velocity += velocity;
	}

	/// <summary>
	/// Scrubs the countdown animation to the elapsed fraction; for example, 2.5 s of a 10 s
	/// duration gives 0.25. Past 1, the block leaves free control.
	/// </summary>
	void UpdateTimer()
	{
		float currentTime 	= isFixedUpdate ? Time.fixedTime : Time.time;
		float timeElapsed 	= currentTime - freeMoveStartTime;
		float percentage 	= timeElapsed / freeMoveDuration;
		if( percentage > 1f )
			DeactivateFreeControl();
		bloxAnim.Play( COUTNDOWN_ANIM_STATE_NAME, COUNTDOWN_ANIM_LAYER, percentage );
	}

	void SetBodyDrag()
	{
		if( isAddingFreeMoveVelocity && !LightfallUtilities.IsApproxEqual( velocity, Vector2.zero ) )
			body.drag = 0;
		else
			body.drag = defaultDrag;
	}

	void CalculateVelocity()
	{
		var inputs = Singletons.inputController.GetRawInputQuick();
		var input = new Vector2( inputs.GetAxisRaw( "MoveX" ), inputs.GetAxisRaw( "MoveY" ) );
		isAddingFreeMoveVelocity = input.magnitude > 0.2f;
		
		// Input direction only: any input strength sets the same acceleration magnitude, but input
		// at or below 0.2 does not count as active for drag.
		velocity += input.normalized * freeMoveAcceleration;
	}

	/// <summary>
	/// On each axis, input pushing against the current motion by more than 0.2 adds breakForce
	/// against that motion. Input along the motion adds nothing extra.
	/// </summary>
	void Brake()
	{
		var inputs = Singletons.inputController.GetRawInputQuick();
		var brake = Vector2.zero;
		if( body.velocity.x > 0 && inputs.GetAxisRaw( "MoveX" ) < -0.2f ) 
			brake.x = -breakForce;
		else if( body.velocity.x < 0 && inputs.GetAxisRaw( "MoveX" ) > 0.2f ) 
			brake.x = breakForce;
		
		if( body.velocity.y > 0 && inputs.GetAxisRaw( "MoveY" ) < -0.2f ) 
			brake.y = -breakForce;
		else if( body.velocity.y < 0 && inputs.GetAxisRaw( "MoveY" ) > 0.2f ) 
			brake.y = breakForce;
		
		velocity += brake;
	}

	/// <summary>
	/// Limits the delta so body speed cannot pass freeMoveMaxSpeed. For example, at speed 3.9 with
	/// a cap of 4, a 0.15 delta is cut to 0.1. At or above the cap, the delta is zeroed and active
	/// input is cleared, so SetBodyDrag brings default drag back.
	/// </summary>
	void ClampVelocity()
	{
		var currentVelocity = body.velocity;
		var currentSpeed 	= currentVelocity.magnitude;
		var speedLeft 		= freeMoveMaxSpeed - currentSpeed;
		
		if( speedLeft > 0.0f )
		{
			var frameSpeed = velocity.magnitude;
			if( frameSpeed > speedLeft )
				velocity = velocity / frameSpeed * speedLeft;
		}
		else
		{
			velocity = Vector2.zero;
			isAddingFreeMoveVelocity = false;
		}
	}

#endregion

#region SNAP

	public bool isSnapped{ get{ return snapTo != null; } }

	/// <summary>
	/// Only a block in free control snaps. Leaving free control first makes the body kinematic, and
	/// the later change to Snapping keeps it kinematic. Reparenting to the target's parent lets the
	/// block follow a moving target.
	/// </summary>
	void StartSnap( Collider2D other )
    {
		if( !other.CompareTag( "BloxSnap" ) )
			return;

		if( controlMode != BloxControlMode.FreeControl )
			return;

		Singletons.audio.PlaySound( "Blox_Snap" );
		DeactivateFreeControl();
		
		body.velocity 			= Vector2.zero;
		velocity 				= Vector2.zero;
		controlMode 			= BloxControlMode.Snapping;
		snapTo 					= other.transform;
		transform.parent 		= snapTo.parent;

		var snappables 			= other.GetComponents<BloxSnappable>();
		foreach( var snappable in snappables )
		{
			snappable.SnapStarted();
			// Only the first snappable that controls the block is subscribed; from then on, its
			// unsnap event decides when the block is released.
			if( snappableControlling == null && snappable.controlsBlox )
			{
				snappableControlling = snappable;
				snappableControlling.onUnsnap += OnControllingSnappableUnsnapped;
			}
		}

		currentSnappables.AddRange( snappables );
	}

	/// <summary>
	/// Does nothing once the target has been reached. Each tick moves the block by the remaining
	/// distance divided by nbFramesToReachSnap; for example, with 4 and a gap of 2 it moves 0.5.
	/// Within 0.1 of the target it jumps onto it exactly.
	/// </summary>
	void SnapUpdate( float dt )
	{
		if( reachedSnapPosition )
			return;

        float dist = Vector2.Distance( bloxPosition, snapTo.position );
        bloxPosition = Vector3.MoveTowards( bloxPosition, snapTo.position, dist / ( nbFramesToReachSnap ) );

		if( Vector2.Distance( transform.position, snapTo.position ) < 0.1f )
		{
			reachedSnapPosition = true;
			transform.position = snapTo.position;

			for( int i = 0; i < currentSnappables.Count; i++ )
			{
				if( !currentSnappables[i].isSnapped )
					currentSnappables[i].Snapped();
			}

			// Without a controlling snappable, the block releases itself after half a second.
			if( snappableControlling == null )
				unsnapTimer.StartAutoTimer( 0.5f, () => UnSnap(), true, GetTimeType() );
		}
	}

	void OnControllingSnappableUnsnapped( BloxSnappable snappable )
	{
		snappable.onUnsnap -= OnControllingSnappableUnsnapped;
        if ( snappableControlling == snappable)
        {
            snappableControlling = null;
            UnSnap();
        }
	}

	/// <summary>
	/// The snappable list is cleared before UnSpawn runs. UnSpawn only calls UnSnap while that list
	/// is non-empty, so the two never call each other in a loop.
	/// </summary>
	void UnSnap()
	{
		snapTo = null;
		reachedSnapPosition = false;

		Singletons.audio.PlaySound( "Blox_Unsnap" );

		if( snappableControlling != null )
		{
			snappableControlling.onUnsnap -= OnControllingSnappableUnsnapped;
			snappableControlling = null;
		}

		for( var i = 0; i < currentSnappables.Count; ++i )
		{
			currentSnappables[i].OnBloxUnsnapped();
		}

		currentSnappables.Clear();

		UnSpawn();
	}

#endregion

	/// <summary>
	/// Maps the mode to its spawn category, then sets the mode, which also sets the body type. It
	/// spends one charge without a floor and detaches both the block and its visual asset from
	/// their parent. Finally it lines the asset up with the block before listeners are told.
	/// </summary>
	void Spawn( BloxControlMode mode, bool setActivationTrigger = true )
	{
		spawnTime = Singletons.inputController.GetTime();
		switch( mode )
		{
			case BloxControlMode.FreeControl: 	initialSpawnMode = BloxSpawnMode.Free; 		break;
			case BloxControlMode.StaticBlock: 	initialSpawnMode = BloxSpawnMode.Static; 	break;
			case BloxControlMode.Platform: 		initialSpawnMode = BloxSpawnMode.Attached; 	break;
			case BloxControlMode.Shield: 		initialSpawnMode = BloxSpawnMode.Attached; 	break;
			case BloxControlMode.RotoBlox: 		initialSpawnMode = BloxSpawnMode.RotoBlox; 	break;
			default: 							initialSpawnMode = BloxSpawnMode.None; 		break;
		}

		ShowVisuals();

		controlMode = mode;
		if( initialSpawnMode != BloxSpawnMode.RotoBlox )
			Singletons.audio.PlaySound( "Blox_Spawn" );

		bloxAnim.SetBool( ANIM_FREE_MODE_PARAM, controlMode == BloxControlMode.FreeControl );
		if( setActivationTrigger )
		{
			bloxAnim.SetTrigger( ANIM_ACTIVATION_TRIGGER );
		}

		RendererUtil.SetAllRenderersVisibility( bloxAsset.transform, true );

		--chargeCount;
		UpdateChargeAsset();

		cachedCollider2D.enabled = true;
		transform.parent = null;

		bloxAsset.transform.parent = null;
		bloxAsset.transform.position = transform.position;

		onSpawn.SafeInvoke( controlMode );
	}

	/// <summary>
	/// Ends the current mode first. Any stop timer that ends up starting is cancelled a few lines
	/// later, so the mode goes straight to Nothing. A spin running on the block's own animator is
	/// cancelled. A spin on the separate instance keeps running, because Spin calls this method
	/// before respawning as RotoBlox.
	/// </summary>
	public void UnSpawn( bool applyCooldown = false )
	{
		if( controlMode == BloxControlMode.FreeControl )
			DeactivateFreeControl();
		else if( controlMode == BloxControlMode.Shield )
			DeactivateShield();
		else if( controlMode == BloxControlMode.Platform )
			DeactivatePlatform();

		if( currentSnappables.Count > 0 )
		{
			unsnapTimer.SafeCancel();
			UnSnap();
		}

		shieldTimer.SafeCancel();
		platformTimer.SafeCancel();
		dragOp.SafeCancel();
		
		if( currentSpinOpAnimator == bloxAnim )
			spinOp.SafeCancel();

		initialSpawnMode = BloxSpawnMode.None;
		controlMode = BloxControlMode.Nothing;
		
		cachedCollider2D.enabled = false;
		RendererUtil.SetAllRenderersVisibility( bloxAsset.transform, false );
		transform.parent 		= bloxParent;

		bloxAsset.transform.parent = bloxParent;
		// Resets to the parent-relative rest point, 1.5 units above the parent's origin; see
		// bloxLocalPosition.
		bloxLocalPosition = Vector2.zero;

		if( applyCooldown )
			cooldownTimer.StartAutoTimer( cooldownTime, null, true, GetTimeType() );

		onUnspawn.SafeInvoke();
	}

	void ShowVisuals()
	{
		if( Singletons.noxBlox != null && Singletons.noxBlox.bloxAsset != null )
			Singletons.noxBlox.bloxAsset.Show();
	}

	/// <summary>
	/// Leaves the block alone in any mode other than platform, shield or free control.
	/// </summary>
	public void MakeIntoStaticBlock()
	{
		switch( controlMode )
		{
			case BloxControlMode.Platform: DeactivatePlatform(); break;
			case BloxControlMode.Shield: DeactivateShield(); break;
			case BloxControlMode.FreeControl: DeactivateFreeControl(); break;
		}
	}

	/// <summary>
	/// Refunds a charge only when the block spawned at or after earlyInputTime, within 0.001. The
	/// count is capped at the default. For example, with a default of 3, a count of 2 becomes 3 and
	/// plays the recharge sound, while a count of 3 stays at 3 with no update.
	/// </summary>
	public void RefundOneChargeOnEarlyJump( float earlyInputTime )
	{
		if( controlMode == BloxControlMode.Nothing )
			return;

		if( spawnTime.IsApproxOrMore( earlyInputTime, 0.001f ))
		{
			if( ( ++chargeCount ) > defaultChargeCount )
				chargeCount = defaultChargeCount;
			else
			{
				UpdateChargeAsset();
				if( chargeCount == defaultChargeCount )
					Singletons.audio.PlaySound( "Blox_Recharge" );
			}
		}
	}

	/// <summary>
	/// A no-op when charges are already full, so listeners and the sound fire only on a real
	/// refill.
	/// </summary>
	void ResetCharge()
	{
		if( chargeCount == defaultChargeCount )
			return;

		chargeCount = defaultChargeCount;
		UpdateChargeAsset();
		Singletons.audio.PlaySound( "Blox_Recharge" );
		onRecharge.SafeInvoke();
	}

	/// <summary>
	/// Keeps the animator's charge parameter and the charge event in step with every change to
	/// chargeCount.
	/// </summary>
	void UpdateChargeAsset()
	{
		bloxAnim.SetInteger( ANIM_CHARGE_COUNT_PARAM, chargeCount );
		onChargesCountChanged.SafeInvoke( chargeCount );
	}
}
