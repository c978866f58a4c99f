/*
 * A 2D orthographic camera that follows a main actor and weighted secondary actors, adds a
 * velocity-based lead, keeps clear of camera blockers and moves toward the result. Each frame,
 * from either Update or FixedUpdate, it first applies any change to pixelsPerMeter (zoom), then
 * moves the parallax layers, then runs the follow steps in a fixed order: target, lead, blocker
 * adjustment, movement. Scripted moves and zooms run as tweens, and an active move tween suspends
 * following. Point-of-interest events add and remove secondary actors. Shakes are passed to a
 * Vibration component unless a shake blocker is registered.
 */
using System;
using System.Collections.Generic;
using TelmeTra.CharacterNavigation;
using UnityEngine;

namespace Camera2D
{
	[ExecuteInEditMode]
	public class SimpleCamera2D : MonoBehaviour
	{
		/// <summary>
		/// Weight given to the main actor found in Start, and to camera-focus points of interest
		/// that have no CameraPOIMetaData.
		/// </summary>
		public const float DEFAULT_ACTOR_WEIGHT = 1;

		public const bool CLEAR_SHAKE_BLOCKERS_ON_STOP_SHAKE = true;



		[Header ("Settings")]
		public bool isFixedUpdate;
		public bool drawViewport = true;
		/// <summary>
		/// Per-axis multiple of the viewport size. Secondary actors only count while they are
		/// inside a rectangle of this size centred on the camera; with the defaults and a 48x27
		/// viewport, that rectangle is 96x54.
		/// </summary>
		public Vector2 actorInfluenceZone = 2f * Vector2.one;
		/// <summary>
		/// Zoom level: the visible world height is resolution.y / pixelsPerMeter, so a larger value
		/// zooms in. UpdateResolution picks up changes each frame.
		/// </summary>
		public float pixelsPerMeter = 40f;
		public Vector2 resolution = new Vector2 (1920f, 1080f);
		/// <summary>
		/// Renderers that are rescaled to cover the viewport each time the zoom changes.
		/// </summary>
		public Renderer[] scaleToFullScreen = new Renderer[0];

		[Header ("Camera Leading")]
		public bool leadHorizontally = true;
		public bool leadDownwards = true;
		/// <summary>
		/// Lead velocity change rates, in units per second. Horizontal lead uses deceleration plus
		/// acceleration, unless the lead points against the character's motion.
		/// </summary>
		public float leadAcceleration = 5f;
		public float leadHorzDeceleration = 4f;
		public float leadVertDeceleration = 2f;
		public float horzReverseTime = 1f;
		/// <summary>
		/// Seconds the character must keep falling before the downward lead starts to build.
		/// </summary>
		public float downwardsFallTime = 0.5f;
		/// <summary>
		/// Character speed at which the lead reaches its full size; it also clamps the lead
		/// velocity.
		/// </summary>
		public float maxLeadAtSpeed = 20f;
		/// <summary>
		/// Largest lead as a fraction of half the viewport, per axis. The hyperspeed vector
		/// replaces this one while the controller reports hyperspeed.
		/// </summary>
		public Vector2 maxLeadNormal = new Vector2 (0.4f, 0.5f);
		public Vector2 maxLeadHyperspeed = new Vector2 (0.8f, 0.5f);

		[HideInInspector]
		public EMovement movementMethod = EMovement.SmoothDamp;
		[HideInInspector]
		public float linearSpeed = 25f;
		[HideInInspector]
		public float dampFactor = 0.1f;
		[HideInInspector]
		public float closeEnoughDampDist = 0.05f;
		[HideInInspector]
		public float smoothDampTime = 0.15f;

		/// <summary>
		/// Count of callers that have set allowMovement to false.
		/// </summary>
		private int _numMovementBlockers;
		private Vibration _vibrator;
		private ActorData _mainActor;
		private List<ActorData> _secondaryActors;
		private Vector2 _sizeAtDefaultPPM;
		private bool _isParallaxInit;
		private List<GameParallaxLayer> _parallaxLayers;
		private HashSet<GameObject> _shakeBlockers;

		/// <summary>
		/// Follow target before the lead is added. The blocker adjustment may shift it.
		/// </summary>
		private Vector2 _targetPosWithoutLead;
		/// <summary>
		/// Velocity carried between SmoothDamp calls.
		/// </summary>
		private Vector3 _currentSmoothDampVelo;
		private Vector2 _currentCamLead;
		/// <summary>
		/// Smoothed copy of the character's velocity, later turned into _currentCamLead.
		/// </summary>
		private Vector2 _leadVelocity;
		private float _currentLeadFallTime;
		/// <summary>
		/// Tween ids, where -1 means no tween is running.
		/// </summary>
		private int _moveTweenId;
		private int _zoomTweenId;
		/// <summary>
		/// Last zoom applied. It starts at 0, so the first DoUpdate applies the zoom and raises
		/// onCameraZoomed.
		/// </summary>
		private float _previousPiexelsPerMeter;

		/// <summary>
		/// Component-to-Actor cache shared by every camera instance. Entries are only ever added,
		/// and only non-null actors are stored.
		/// </summary>
		private static Dictionary<Component, Actor> s_ActorsPerComponent = new Dictionary<Component, Actor> ();



		/// <summary>
		/// Sets up the collections and tween ids before Awake, so actors can be added right after
		/// creation.
		/// </summary>
		public SimpleCamera2D ()
		{
			_secondaryActors = new List<ActorData> ();
			_shakeBlockers = new HashSet<GameObject> ();
			_moveTweenId = -1;
			_zoomTweenId = -1;
		}



		public static event Action<SimpleCamera2D, Actor> onMainActorChanged;

		public static event Action<SimpleCamera2D> onCameraMoved;

		public static event Action<SimpleCamera2D> onCameraZoomed;



		    /**********************
	        **  STATIC METHODS  **
	        **********************/

		public static Actor GetActorFor (Component cmp)
		{
			// On a cache miss the hierarchy is searched. A null result is not cached, so later
			// misses repeat the search.
			Actor a;
			if ( s_ActorsPerComponent.TryGetValue (cmp, out a) )
			{
				return a;
			}
			else
			{
				a = cmp.GetComponentInHierarchy<Actor> ();
				if ( a != null )
				{
					s_ActorsPerComponent.Add (cmp, a);
				}
				return a;
			}
		}

		/// <summary>
		/// Linear scan of the cache that returns the first component of the given type mapped to
		/// this actor. Only components that were earlier passed to GetActorFor can be found.
		/// </summary>
		public static CmpType GetComponentForActor<CmpType> (Actor actor) where CmpType : Component
		{
			if ( actor != null )
			{
				foreach (var kvp in s_ActorsPerComponent)
				{
					if ( kvp.Value != actor )
					{
						continue;
					}
					CmpType cmp = kvp.Key as CmpType;
					if ( cmp != null )
					{
						return cmp;
					}
				}
			}
			return default (CmpType);
		}

		public static Component GetComponentForActor (Actor actor)
		{
			if ( actor != null )
			{
				foreach (var kvp in s_ActorsPerComponent)
				{
					if ( kvp.Value == actor )
					{
						return kvp.Key;
					}
				}
			}
			return null;
		}



		    /***********************
	        **  PROPERTIES      **
	        ***********************/

		private Vector2 maxLead
		{
			get
			{
				return Singletons.noxController.isHyperspeed ? maxLeadHyperspeed : maxLeadNormal;
			}
		}

		/// <summary>
		/// Works as a counter: each false must be matched by a true. Surplus trues are floored at
		/// zero, so they do not bank future permissions.
		/// </summary>
		public bool allowMovement
		{
				get
				{
					return _numMovementBlockers < 1;
				}
				set
				{
					if ( value )
					{
						if ( (_numMovementBlockers -= 1) < 0 )
						{
							_numMovementBlockers = 0;
						}
					}
					else
					{
						_numMovementBlockers++;
					}
				}
		}

		/// <summary>
		/// When true, the target is the main actor's exact position, with no camera offset and no
		/// secondary actors.
		/// </summary>
		public bool isFocusingMainActor
		{
			get;
			set;
		}

		/// <summary>
		/// pixelsPerMeter captured in Start. Actor camera offsets are defined at this zoom.
		/// </summary>
		public float defaultPPM
		{
			get;
			private set;
		}

		public Camera cam
		{
			get;
			private set;
		}



		    /***********************
	        **  UNITY METHODS    **
	        ***********************/

		private void OnEnable ()
		{
			InitializeParallax ();
		}

		    private void InitializeParallax ()
		    {
			    // OnEnable can run many times, so the layer search is done only once.
			    if (_isParallaxInit)
			    {
				    return;
			    }
			    _isParallaxInit = true;

			    FindAllLayers ();
		    }

		private void Awake ()
		{
			// cam must be set before Start, because SetOrthoSize and GetViewportSizeForPPM read
			// cam.aspect and orthographicSize.
			cam = this.GetComponentInHierarchy<Camera> ();
			_vibrator = this.GetComponentInHierarchy<Vibration> ();
		}

		private void Start ()
		{
			// _sizeAtDefaultPPM must be computed before any offset is read, since GetOffsetUnsafe
			// compares against it.
			defaultPPM = pixelsPerMeter;
			_sizeAtDefaultPPM = GetViewportSizeForPPM (defaultPPM);
			// When no main actor was set, the Actor on the controller's hierarchy is used.
			if ( !HasMainActor () && Singletons.noxController != null )
			{
				Actor actor = Singletons.noxController.GetComponentInHierarchy<Actor> ();
				if ( actor != null )
				{
					_mainActor = new ActorData (actor, DEFAULT_ACTOR_WEIGHT);
				}
			}
			if ( HasMainActor () )
			{
				_targetPosWithoutLead = _mainActor.actor.transform.position.ToVector2 ();
			}
			else
			{
				_targetPosWithoutLead = transform.position.ToVector2 ();
			}
			SetOrthoSize ();

			// These subscriptions are undone in OnDestroy.
			PointOfInterest.onActivation += OnActivatePOI;
			PointOfInterest.onCompletion += OnCompletePOI;
			if ( Singletons.noxState != null )
			{
				Singletons.noxState.onDeathTeleport += OnPlayerDeath;
			}
		}

		private void OnDestroy ()
		{
			if (_parallaxLayers != null)
			{
				_parallaxLayers.Clear ();
				_parallaxLayers = null;
			}

			// Stops running tweens whose callbacks write to this component.
			if (_moveTweenId >= 0)
			{
				Tween.Stop (_moveTweenId);
				_moveTweenId = -1;
			}
			if (_zoomTweenId >= 0)
			{
				Tween.Stop (_zoomTweenId);
				_zoomTweenId = -1;
			}

			PointOfInterest.onActivation -= OnActivatePOI;
			PointOfInterest.onCompletion -= OnCompletePOI;
			if ( Singletons.noxState != null )
			{
				Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
			}
		}

		private void OnPlayerDeath ()
		{
			// Walks backwards so RemoveAt does not skip entries. Only point-of-interest actors
			// that are not interacting, or that reset to inactive, are dropped; other secondary
			// actors stay.
			for (int i = _secondaryActors.Count - 1; i >= 0; i --)
			{
				PointOfInterest poi = GetComponentForActor<PointOfInterest> (_secondaryActors[i].actor);
				if ( poi != null )
				{
					if ( !poi.isInteracting || poi.ResetsToInactive () )
					{
						_secondaryActors.RemoveAt (i);
					}
				}
			}
		}

		/// <summary>
		/// isFixedUpdate picks exactly one of FixedUpdate and Update to drive DoUpdate.
		/// </summary>
		private void FixedUpdate ()
		{
			if (isFixedUpdate)
			{
				DoUpdate (Time.fixedDeltaTime);
			}
		}

		private void Update ()
		{
			if (isFixedUpdate)
			{
				return;
			}
			DoUpdate (Time.deltaTime);
		}

		private void DoUpdate (float dt)
		{
			// Zoom is applied first, so every viewport size used this frame reflects the new
			// pixelsPerMeter.
			UpdateResolution ();

			// Debug outlines: blue for the viewport, green for the influence zone.
			if (drawViewport)
			{
				LightFallRect viewport = GetWorldViewportForPPM (pixelsPerMeter);
				DrawTool.GetInstance ().DrawRect (viewport, Color.blue, 0.1f);
				viewport.Grow (Vector2.Scale (viewport.size, actorInfluenceZone - Vector2.one));
				DrawTool.GetInstance ().DrawRect (viewport, Color.green, 0.1f);
			}

			// Parallax layers keep moving even while following is blocked or a move tween runs.
			MoveParallaxLayers (dt);

			// While blocked or tweening, no target or lead is computed, so the lead keeps its last
			// value.
			if ( !allowMovement || _moveTweenId >= 0 )
			{
				return;
			}

			// Order matters: the lead needs the new target, the blocker step adjusts both target
			// and lead, and the move uses their sum.
			CalculateTargetPosition ();
			CalculateCameraLead (dt);
			AdjustPositionToBlockers ();
			MoveToTargetPosition (dt);
		}


		    /**********************
		    **  PRIVATE METHODS  **
		    **********************/

		    /*
		     * ---------------------------------
		     * Parallax
		     * ---------------------------------
		     */
		    private void FindAllLayers()
		    {
			    _parallaxLayers = new List<GameParallaxLayer>();
			    GameParallaxLayer[] t_Res = Resources.FindObjectsOfTypeAll<GameParallaxLayer>();

			    for (int i = 0; i < t_Res.Length; i++)
			    {
					// FindObjectsOfTypeAll also returns prefab and asset objects that are not in a
					// scene; those have an empty scene name and are skipped.
					if ( string.IsNullOrEmpty (t_Res[i].gameObject.scene.name) )
					{
						continue;
					}
				    _parallaxLayers.Add(t_Res[i]);
			    }

			    for (int i = 0; i < _parallaxLayers.Count; i++)
			    {
				    _parallaxLayers[i].EnsureInitialization();
			    }
		    }

		    private void MoveParallaxLayers(float dt)
		    {
			    for (int i = 0; i < _parallaxLayers.Count; i++)
			    {
				    _parallaxLayers[i].Move();
			    }
		    }

			/// <summary>
			/// Lets a layer unregister before it goes away.
			/// </summary>
			public void RemoveFromList(GameParallaxLayer layer)
			{
				if (_parallaxLayers == null || layer == null)
				{
					return;
				}
				_parallaxLayers.Remove (layer);
			}



		public bool HasMainActor ()
		{
			// Unity's overloaded null check also treats a destroyed actor as missing.
			return _mainActor != null && _mainActor.actor != null;
		}

		public void SetMainActor (Actor actor, float weight = DEFAULT_ACTOR_WEIGHT)
		{
			// onMainActorChanged fires only when the actor changes; the weight is replaced either
			// way.
			Actor previous = _mainActor != null ? _mainActor.actor : null;
			_mainActor = new ActorData (actor, weight);
			if ( previous != actor )
			{
				onMainActorChanged.SafeInvoke (this, previous);
			}
		}

		public Actor GetMainActor ()
		{
			return _mainActor != null ? _mainActor.actor : null;
		}

		/// <summary>
		/// Reports weight 0 when there is no main actor.
		/// </summary>
		public Actor GetMainActor (out float weight)
		{
			if ( _mainActor == null )
			{
				weight = 0f;
				return null;
			}
			weight = _mainActor.weight;
			return _mainActor.actor;
		}

		public void AddActor (Actor actor, float weight = DEFAULT_ACTOR_WEIGHT)
		{
			if ( actor == null )
			{
				return;
			}
			// Keeps one entry per actor; adding an actor again only updates its weight.
			int index = _secondaryActors.FindIndex (d => d.actor == actor);
			if ( index >= 0 )
			{
				_secondaryActors[index].weight = weight;
			}
			else
			{
				_secondaryActors.Add (new ActorData (actor, weight));
			}
		}

		public void RemoveActor (Actor actor)
		{
			if ( actor == null )
			{
				return;
			}
			int index = _secondaryActors.FindIndex (d => d.actor == actor);
			if ( index >= 0 )
			{
				_secondaryActors.RemoveAt (index);
			}
		}

		public void RemoveSecondaryActors ()
		{
			_secondaryActors.Clear ();
		}

		public void TeleportTo (Vector2 pos)
		{
			// Adds the main actor's offset so the camera lands where following would put it, then
			// clamps against blockers with zero lead.
			Vector2 offset = cam != null && HasMainActor () ? GetOffsetUnsafe (_mainActor, GetViewportSizeForPPM (pixelsPerMeter)) : Vector2.zero;
			transform.position = SimpleCameraBlocker.GetAdjustedCameraPosition (pos + offset, Vector2.zero).ToVector3 (transform.position.z);

			// Resets target and lead so following does not swing back toward the old position.
			ResetCameraMovement ();
			ResetCameraLead ();

			onCameraMoved.SafeInvoke (this);
		}

		public void ResetCameraMovement ()
		{
			_targetPosWithoutLead = transform.position.ToVector2 ();
			_currentSmoothDampVelo = Vector3.zero;
		}

		private void CalculateTargetPosition ()
		{
			if (isFocusingMainActor && HasMainActor ())
			{
				_targetPosWithoutLead = _mainActor.actor.transform.position.ToVector2 ();
			}
			else
			{
				// Weighted average of actor positions plus offsets. For example, the main actor at
				// (0,0) with weight 1 and a secondary at (10,0) with weight 3 give (7.5,0).
				Vector2 viewportSize = GetViewportSizeForPPM (pixelsPerMeter);
				Vector2 sum = Vector2.zero;
				float totWeight = 0;

				if ( HasMainActor () )
				{
					sum += (_mainActor.actor.transform.position.ToVector2 () + GetOffsetUnsafe (_mainActor, viewportSize)) * _mainActor.weight;
					totWeight += _mainActor.weight;
				}

				Vector2 viewportInfluenceZone = Vector2.Scale (viewportSize, actorInfluenceZone);
				// The zone is centred on the current camera position, not on the target.
				LightFallRect influenceZone = new LightFallRect (transform.position.ToVector2 () - viewportInfluenceZone / 2f, viewportInfluenceZone);

				for (int i = 0; i < _secondaryActors.Count; i ++)
				{
					// Skips destroyed actors and zero-weight actors.
					if ( _secondaryActors[i].actor == null
					   || _secondaryActors[i].weight.IsApproxEqual (0) )
					{
						continue;
					}
					Vector2 pos = _secondaryActors[i].actor.transform.position.ToVector2 ();
					if ( !influenceZone.Contains (pos) )
					{
						continue;
					}
					sum += (pos + GetOffsetUnsafe (_secondaryActors[i], viewportSize)) * _secondaryActors[i].weight;
					totWeight += _secondaryActors[i].weight;
				}

				// When the total weight is about zero, the fallback is the main actor, then the
				// first live secondary even if it is outside the zone. If neither exists, the
				// previous target is kept.
				if ( !totWeight.IsApproxEqual (0) )
				{
					_targetPosWithoutLead = sum / totWeight;
				}
				else if ( HasMainActor () )
				{
					_targetPosWithoutLead = _mainActor.actor.transform.position.ToVector2 () + GetOffsetUnsafe (_mainActor, viewportSize);
				}
				else if ( _secondaryActors.Count > 0 )
				{
					for (int i = 0; i < _secondaryActors.Count; i ++)
					{
						if ( _secondaryActors[i].actor != null )
						{
							_targetPosWithoutLead = _secondaryActors[i].actor.transform.position.ToVector2 () + GetOffsetUnsafe (_secondaryActors[i], viewportSize);
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Scales the actor's cameraOffset by the ratio of the current viewport size to the size at
		/// default zoom. Going from 40 to 20 ppm doubles the viewport and so doubles the offset.
		/// The actor must not be null.
		/// </summary>
		private Vector2 GetOffsetUnsafe (ActorData ad, Vector2 viewportSize)
		{
			if ( viewportSize.IsApproxEqual (_sizeAtDefaultPPM) )
			{
				return ad.actor.cameraOffset;
			}

			Vector2 s = viewportSize.DivideVector (_sizeAtDefaultPPM);
			return Vector2.Scale (ad.actor.cameraOffset, s);
		}

		private void AdjustPositionToBlockers ()
		{
			// Blockers may push the camera. The push first cancels any lead pointing against it,
			// and only the remainder moves the base target.
			Vector2 nonAdjustedWithLead = _targetPosWithoutLead + _currentCamLead;
			Vector2 adjustedWithLead = SimpleCameraBlocker.GetAdjustedCameraPosition (nonAdjustedWithLead, _currentCamLead);
			Vector2 shift = adjustedWithLead - nonAdjustedWithLead;

			if ( !shift.x.IsApproxEqual (0) )
			{
				// For example, lead.x = 3 and shift.x = -5: diff = max(-5, -3) = -3, so the lead
				// becomes 0. The remaining -2 zeroes the lead velocity and moves the target.
				if ( (shift.x >= 0) != (_currentCamLead.x >= 0) )
				{
					float diff = shift.x >= 0 ? Mathf.Min (shift.x, -_currentCamLead.x) : Mathf.Max (shift.x, -_currentCamLead.x);
					_currentCamLead.x += diff;
					shift.x -= diff;
					if ( !shift.x.IsApproxEqual (0) )
					{
						_leadVelocity.x = 0;
						_targetPosWithoutLead.x += shift.x;
					}
				}
				else
				{
					// The push goes the same way as the lead, so only the base target moves and
					// the lead is kept.
					_targetPosWithoutLead.x += shift.x;
				}
			}

			if ( !shift.y.IsApproxEqual (0) )
			{
				if ( (shift.y >= 0) != (_currentCamLead.y >= 0) )
				{
					float diff = shift.y >= 0 ? Mathf.Min (shift.y, -_currentCamLead.y) : Mathf.Max (shift.y, -_currentCamLead.y);
					_currentCamLead.y += diff;
					shift.y -= diff;
					if ( !shift.y.IsApproxEqual (0) )
					{
						// The fall timer is also reset, so the downward lead must wait again
						// before it rebuilds.
						_currentLeadFallTime = 0;
						_leadVelocity.y = 0;
						_targetPosWithoutLead.y += shift.y;
					}
				}
				else
				{
					_targetPosWithoutLead.y += shift.y;
				}
			}
		}

		private void MoveToTargetPosition (float deltaTime)
		{
			Vector2 prevPos = transform.position.ToVector2 ();
			Vector2 target = _targetPosWithoutLead + _currentCamLead;
			Vector2 newPos;
			switch ( movementMethod )
			{
				default:
				case EMovement.Linear:
				{
					// Moves a fixed step of linearSpeed * deltaTime, snapping to the target once
					// within one step. At 25 and 0.02s, the step is 0.5 units.
					float dist = Vector2.Distance (prevPos, target);
					float linAmount = linearSpeed * deltaTime;
					if ( dist.IsApproxOrLess (linAmount) )
					{
						newPos = target;
					}
					else
					{
						newPos = prevPos + (target - prevPos).normalized * linAmount;
					}
					break;
				}
				case EMovement.Damp:
				{
					// Covers deltaTime/dampFactor of the gap each frame; at 0.016s and 0.1, that
					// is 16%. The squared distance is compared with the squared threshold to snap.
					Vector2 diff = target - prevPos;
					if ( diff.sqrMagnitude.IsApproxOrLess (closeEnoughDampDist * closeEnoughDampDist) )
					{
						newPos = target;
					}
					else
					{
						newPos = prevPos + diff / (dampFactor / deltaTime);
					}
					break;
				}
				case EMovement.SmoothDamp:
				{
					// The velocity is kept across frames and zeroed by ResetCameraMovement.
					newPos = Vector3.SmoothDamp (prevPos.ToVector3 (), target.ToVector3 (), ref _currentSmoothDampVelo, smoothDampTime).ToVector2 ();
					break;
				}
			}			

			// onCameraMoved fires only on a real change of position.
			bool updated = !LightfallUtilities.IsApproxEqual (prevPos, newPos);
			transform.position = newPos.ToVector3 (transform.position.z);
			if ( updated )
			{
				onCameraMoved.SafeInvoke (this);
			}
		}

		public void ResetCameraLead ()
		{
			_currentLeadFallTime = 0f;
			_leadVelocity = Vector2.zero;
			_currentCamLead = Vector2.zero;
		}

		/// <summary>
		/// The lead velocity approaches the character's velocity at a limited rate, then is mapped
		/// to a world offset.
		/// </summary>
		private void CalculateCameraLead (float deltaTime)
		{
			if (HasMainActor () && _mainActor.actor.leadCamera)
			{
				Vector2 halfViewport = GetViewportSizeForPPM (pixelsPerMeter) * 0.5f;
				if (leadHorizontally)
				{
					float targetVelocity = Singletons.character.GetVelocity ().x;
					float toAdd = targetVelocity - _leadVelocity.x;

					if ( !LightfallUtilities.IsApproxEqual (toAdd, 0f) )
					{
						// The horizontal lead only changes while the controller has a horizontal
						// direction and is not touching a wall; otherwise it holds.
						bool shouldMove = Singletons.noxController.GetHorizontalDirection (Singletons.noxController.velocity) != CharacterNavigationController.EDirection.None;
						if (shouldMove && !Singletons.noxController.IsTouchingWall ())
						{
							// Opposite means both values are non-zero with different signs, and
							// then only deceleration applies. With the defaults at 0.02s, the
							// change is 0.08 against the motion versus 0.18 otherwise.
							bool inOppositeDirection = !LightfallUtilities.IsApproxEqual (_leadVelocity.x, 0f) && !LightfallUtilities.IsApproxEqual (targetVelocity, 0f) && _leadVelocity.x > 0f != targetVelocity > 0f;
							float leadAmount = inOppositeDirection ? leadHorzDeceleration : leadHorzDeceleration + leadAcceleration;

							if (toAdd < 0)
							{
								toAdd = Mathf.Max (toAdd, -leadAmount * deltaTime);
							}
							else
							{
								toAdd = Mathf.Min (toAdd, leadAmount * deltaTime);
							}

							_leadVelocity.x = Mathf.Clamp (_leadVelocity.x + toAdd, -maxLeadAtSpeed, maxLeadAtSpeed);
						}
					}
				}

				if (leadDownwards)
				{
					float targetVelocity = Singletons.character.GetVelocity ().y;
					float toAdd = targetVelocity - _leadVelocity.y;

					if ( !LightfallUtilities.IsApproxEqual (toAdd, 0f) )
					{
						// Immediate when the character is not falling, or when the lead must move
						// back up. This resets the fall timer.
						bool isImmediate = LightfallUtilities.IsApproxOrMore (targetVelocity, 0f) || LightfallUtilities.IsApproxOrMore (toAdd, 0f);
						if (isImmediate)
						{
							_currentLeadFallTime = 0f;
						}

						bool shouldMove;
						if (isImmediate)
						{
							shouldMove = true;
						}
						else
						{
							// The timer is checked before it is increased, so the lead first moves
							// on the frame after the timer reaches downwardsFallTime.
							shouldMove = _currentLeadFallTime >= downwardsFallTime;
							_currentLeadFallTime += deltaTime;
						}

						if (shouldMove)
						{
							float leadAmount = isImmediate ? leadVertDeceleration : leadAcceleration;

							if (toAdd < 0)
							{
								toAdd = Mathf.Clamp (toAdd, -leadAmount * deltaTime, 0f);
							}
							else
							{
								toAdd = Mathf.Clamp (toAdd, 0f, leadAmount * deltaTime);
							}

							// Clamped to [-maxLeadAtSpeed, 0], so the vertical lead only ever
							// points downward.
							_leadVelocity.y = Mathf.Clamp (_leadVelocity.y + toAdd, -maxLeadAtSpeed, 0);
						}
					}
				}

				// For example, lead velocity 10 of 20, maxLead.x 0.4 and half-width 24 give a lead
				// of 0.5 * 0.4 * 24 = 4.8 units.
				_currentCamLead = _leadVelocity / maxLeadAtSpeed;
				_currentCamLead.x *= maxLead.x * halfViewport.x;
				_currentCamLead.y *= maxLead.y * halfViewport.y;
			}
			else
			{
				// Without a main actor that leads, the lead is cleared every frame.
				ResetCameraLead ();
			}
		}

		/// <summary>
		/// While this tween runs, DoUpdate skips following. The call does nothing if the camera is
		/// already at the target, and a running move is replaced.
		/// </summary>
		public void MoveTo (Vector2 target, float duration, ETweenFunctions tween = ETweenFunctions.QuadEaseOut)
		{
			if ( target.IsApproxEqual (transform.position.ToVector2 ()) )
			{
				return;
			}

			if (_moveTweenId >= 0)
			{
				Tween.Stop (_moveTweenId);
			}
			_moveTweenId = Tween.StartTween (
				TweenFunctions.GetFunction (tween),
				UpdateMoveTween,
				transform.position.ToVector2 (),
				target,
				duration,
				CompleteMoveTween);
		}

		/// <summary>
		/// Clearing the id lets following resume next frame.
		/// </summary>
		public void StopCurrentMove ()
		{
			if (_moveTweenId >= 0)
			{
				Tween.Stop (_moveTweenId);
			}
			_moveTweenId = -1;
		}

		private void UpdateMoveTween (AbstractTween tween)
		{
			Vector2Tween vTw = tween as Vector2Tween;

			transform.position = vTw.value.ToVector3 (transform.position.z);

			onCameraMoved.SafeInvoke (this);
		}

		/// <summary>
		/// Following resumes from the tweened position toward the next computed target.
		/// </summary>
		private void CompleteMoveTween (AbstractTween tween)
		{
			_moveTweenId = -1;
		}

		/// <summary>
		/// Tweens pixelsPerMeter; UpdateResolution applies each value on the next DoUpdate.
		/// Following continues during the zoom.
		/// </summary>
		public void ZoomTo (float ppmTarget, float duration, ETweenFunctions tween = ETweenFunctions.QuadEaseOut)
		{
			if ( ppmTarget.IsApproxEqual (pixelsPerMeter) )
			{
				return;
			}

			if (_zoomTweenId >= 0)
			{
				Tween.Stop (_zoomTweenId);
			}

			_zoomTweenId = Tween.StartTween (
				TweenFunctions.GetFunction (tween),
				UpdateZoomTween,
				pixelsPerMeter,
				ppmTarget,
				duration,
				CompleteZoomTween);
		}

		public void StopZoom ()
		{
			if (_zoomTweenId >= 0)
			{
				Tween.Stop (_zoomTweenId);
			}
		}

		/// <summary>
		/// Only sets the field; the orthographic size and full-screen renderers change in
		/// UpdateResolution.
		/// </summary>
		private void UpdateZoomTween (AbstractTween tween)
		{
			FloatTween flTw = tween as FloatTween;

			pixelsPerMeter = flTw.value;
		}

		private void CompleteZoomTween (AbstractTween tween)
		{
			_zoomTweenId = -1;
		}

		private void UpdateResolution ()
		{
			if (!pixelsPerMeter.IsApproxEqual (_previousPiexelsPerMeter))
			{
				_previousPiexelsPerMeter = pixelsPerMeter;
				if (scaleToFullScreen != null && scaleToFullScreen.Length > 0)
				{
					LightFallRect screen = GetWorldViewportForPPM (pixelsPerMeter);
					for (int i = 0; i < scaleToFullScreen.Length; i ++)
					{
						ScaleToFullScreen (scaleToFullScreen[i], screen);
					}
				}
				SetOrthoSize ();
				onCameraZoomed.SafeInvoke (this);
			}
		}

		private void SetOrthoSize ()
		{
			// For example, 1080 / (2 * 40) = 13.5 world units of half-height.
			cam.orthographicSize = resolution.y / (2f * pixelsPerMeter);
		}

		public void ScaleToFullScreen (Renderer r)
		{
			if ( r != null && r.enabled )
			{
				LightFallRect screen = GetWorldViewportForPPM (pixelsPerMeter);
				ScaleToFullScreen_Internal (r, screen);
			}
		}

		public void ScaleToFullScreen (Renderer r, LightFallRect preComputedScreen)
		{
			if ( r != null && r.enabled )
			{
				ScaleToFullScreen_Internal (r, preComputedScreen);
			}
		}

		private void ScaleToFullScreen_Internal (Renderer r, LightFallRect preComputedScreen)
		{
			LightFallRect rendererBounds = r.bounds;
			// Extra scale needed per axis. A 24-wide renderer on a 48-wide screen gives 1, so its
			// scale doubles.
			Vector2 addedScale = new Vector2 ((preComputedScreen.width - rendererBounds.width) / rendererBounds.width, (preComputedScreen.height - rendererBounds.height) / rendererBounds.height);
			Vector2 addedPos = r.transform.position.ToVector2 () - rendererBounds.center;
			// Moves the pivot by its scaled distance from the bounds centre, so the centre stays
			// in place after scaling.
			addedPos = Vector2.Scale (addedScale, addedPos);
			r.transform.localScale = Vector3.Scale (r.transform.localScale, (Vector2.one + addedScale).ToVector3 (1f));
			r.transform.position += addedPos.ToVector3 ();
		}

		public Vector2 GetViewportSizeForPPM (float ppm)
		{
			// 1080 / 40 gives a height of 27; a 16:9 aspect then gives a width of 48.
			float height = resolution.y / ppm;
			return new Vector2 (cam.aspect * height, height);
		}

		public LightFallRect GetWorldViewportForPPM (float ppm)
		{
			Vector2 size = GetViewportSizeForPPM (ppm);
			return new LightFallRect (transform.position.ToVector2 () - size / 2f, size);
		}

		/// <summary>
		/// The size ratio per axis equals fromPPM / toPPM, so going from 40 to 80 halves v.
		/// </summary>
		public Vector2 ScaleVectorForPPM (Vector2 v, float fromPPM, float toPPM)
		{
			if ( LightfallUtilities.IsApproxEqual (fromPPM, toPPM) )
			{
				return v;
			}

			Vector2 fromSize = GetViewportSizeForPPM (fromPPM);
			Vector2 toSize = GetViewportSizeForPPM (toPPM);

			Vector2 changeScale = LightfallUtilities.DivideVector (toSize, fromSize);
			v.Scale (changeScale);

			return v;
		}

		public void AddShakeBlocker (GameObject go)
		{
			// Any registered blocker stops new shakes; a set holds each object only once.
			_shakeBlockers.Add (go);
		}

		public void RemoveShakeBlocker (GameObject go)
		{
			_shakeBlockers.Remove (go);
		}

		public void ClearAllShakeBlockers ()
		{
			_shakeBlockers.Clear ();
		}

		public bool CanProcessNewShakes ()
		{
			return _shakeBlockers.Count < 1;
		}

		/// <summary>
		/// Returns whether a shake started. The Vibration settings are written before StartShaking
		/// reads them.
		/// </summary>
		public bool Shake (bool continuous, float intensityModifier = 1f, float decreaseMultiplayer = 1f, int numberOfShakes = 8)
		{
			if ( CanProcessNewShakes () && this.isActiveAndEnabled && _vibrator.isActiveAndEnabled )
			{
				_vibrator.shakeContinuous = continuous;
				_vibrator.decreaseMultiplier = decreaseMultiplayer;
				_vibrator.numberOfShakes = numberOfShakes;
				_vibrator.StartShaking (intensityModifier);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Also clears every shake blocker, so new shakes are possible afterwards.
		/// </summary>
		public void StopShake ()
		{
			if ( _vibrator != null )
			{
				_vibrator.StopShaking ();
			}
			ClearAllShakeBlockers ();
		}
		
		private void OnActivatePOI (PointOfInterest poi)
		{
			// Only camera-focus points add an actor, using the metadata weight when present.
			if ( poi.type == EPointOfInterestType.CameraFocus )
			{
				CameraPOIMetaData md = poi.metaData as CameraPOIMetaData;
				Actor actor = GetActorFor(poi);
				AddActor (actor, md != null ? md.weight : DEFAULT_ACTOR_WEIGHT);
			}
		}

		private void OnCompletePOI (PointOfInterest poi)
		{
			if ( poi.type == EPointOfInterestType.CameraFocus )
			{
				RemoveActor (GetActorFor (poi));
			}
		}



		/// <summary>
		/// Mutable pairing of an actor and its weight, so AddActor can update the weight in place.
		/// </summary>
		private class ActorData
		{
			public Actor actor;
			public float weight;

			public ActorData (Actor a, float w)
			{
				actor = a;
				weight = w;
			}
		}

		/// <summary>
		/// Chosen in MoveToTargetPosition; any other value falls through to Linear.
		/// </summary>
		public enum EMovement
		{
			Linear,
			Damp,
			SmoothDamp
		}


	}
}
