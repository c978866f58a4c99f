using System;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using UnityEngine;

/// <summary>
/// Receivers for animation clip events: sounds, camera shakes and animations, particles, footsteps
/// and on-screen checks. Shared static state is reset once per frame by OnEarlyUpdate.
/// </summary>
public class AnimationEventUtility : MonoBehaviour {
	[Serializable]
	public class AnimUnityEvent : UnityEngine.Events.UnityEvent<AnimationEvent> { } // To define a UnityEvent of AnimationEvent, you must first subclass it

	[Serializable]
	public struct Event {
		public int id;
		public AnimUnityEvent callback;
	}

	// 8/14/2015: huge performance benefit feature added to make foley script's checks drastically faster
	private static Dictionary<string, SoundData> s_SharedRememberedSounds = new Dictionary<string, SoundData>();

	/// <summary>
	/// Scratch list reused by StopAllRememberedSounds so keys can be collected during iteration and
	/// removed afterwards without allocating.
	/// </summary>
	private static List<string> s_StringsBuffer = new List<string>( 32 );

	// 8/14/2015: shared-state boies
	private static bool s_IsRegisteredToUpdate = false;
	/// <summary>
	/// Cleared each early update so the camera rect is recomputed at most once per frame, however
	/// many instances ask.
	/// </summary>
	private static bool s_IsCameraRectUpToDate = false;
	private static LightFallRect s_CameraRect = new LightFallRect();
	/// <summary>
	/// Clip names played by any instance this frame. Cleared in OnEarlyUpdate and read by
	/// PlayedSoundThisFrame.
	/// </summary>
	private static HashSet<string> s_SoundsPlayedThisFrame = new HashSet<string>();

	[Serializable]
	public class ParticleEvent {
		public ParticleSystem particles;
		public bool clearOnStop = false;

		public bool hasDuration = true;
		public float duration = 1.0f;

		public bool stopOldParticles = true;
		public bool stopOnDeath = true;

		/// <summary>
		/// Schedules the auto stop. It is cancelled on stop, on death and in OnDestroy so no
		/// callback outlives the object.
		/// </summary>
		internal TimerWrapper timer = new TimerWrapper();
	}

	/// <summary>
	/// One remembered sound. caller lets a shared pool tell which instance owns each entry.
	/// </summary>
	private class SoundData {
		public AnimationEventUtility caller;
		public PlaySoundResult sound;
		public TimerWrapper stopTimer;
		/// <summary>
		/// Set before a stop or fade begins, so a second fade request on the same entry is ignored.
		/// </summary>
		public bool wasStopped = false;

		public SoundData( AnimationEventUtility inst, PlaySoundResult psr ) {
			this.caller = inst;
			this.sound = psr;
		}

		public void SafeStop() {
			if ( this.stopTimer != null ) {
				this.stopTimer.SafeCancel();
			}

			this.sound.SafeStop();
		}
	}

	private const int NUM_GHOST_POSISITIONS = 4;

	public bool autoCacheRenderers = false; // cache all renderer components on this object and its children, if any
	public bool useSharedRememberedAudioPool = false; // 8/13/2015: this bool controls if we want to share a single memory pool for all AnimationEventUtils to stop only their own sounds, yet still serve requests for stopping sounds from another AnimationEventUtil's run.
	public bool forcePlayIfOnScreen = false;
	// 8/14/2015: for a given animation, if it moves plays footsteps if it is a noxghost.
	public bool isNoxGhost = false;
	public bool listenToPauseEvents = false;

	/** store for all given animation events except camera shakes, as those are so customizable */
	[SerializeField]
	private AnimationEventUtility.Event[] events = new AnimationEventUtility.Event[0];

	/** this variable exists to explicitly make sure you don't get confused, because camera shakes aren't handled by Unity Events */
	public CameraShakeParams defaultCameraShake = new CameraShakeParams();
	public bool stopDefaultShakeOnDeath = true;

	public ParticleEvent[] particleEvents = new ParticleEvent[0];

	// ghost
	private Vector2[] lastGhostVelos = null;
	private Vector3 lastPos;

	public bool stopRememberedSoundsOnDeath = true;
	public bool doDrawGhostDebug = true;

	public float minNoxDistance = -1.0f;

	private List<UnityEngine.Renderer> renderers;

	/** actively stores all remembered sounds, typically index'ed by the name of the clip */
	private Dictionary<string, SoundData> rememberedSounds = new Dictionary<string, SoundData>();
	/// <summary>
	/// All remembered-sound lookups go through here. With the shared pool, one clip name holds a
	/// single entry across every instance, so the last play wins.
	/// </summary>
	private Dictionary<string, SoundData> sounds {
		get {
			return this.useSharedRememberedAudioPool ? s_SharedRememberedSounds : this.rememberedSounds;
		}
	}

	private List<TimerWrapper> stopAudioTimers;

	private void Awake() {
		this.stopAudioTimers = new List<TimerWrapper>();
		this.rememberedSounds = new Dictionary<string, SoundData>();
		this.lastPos = this.transform.position;

		if ( this.autoCacheRenderers ) {
			this.RefreshCachedRenderers();
		}
	}

	private PlaySoundResult prologueSfx;

	/// <summary>
	/// Runs before other updates so the per-frame caches start empty each frame.
	/// </summary>
	private static void OnEarlyUpdate( float dt ) {
		s_IsCameraRectUpToDate = false;
		s_SoundsPlayedThisFrame.Clear();
	}

	/// <summary>
	/// Returns an empty rect when there is no camera. IsOnScreen treats that as off screen.
	/// </summary>
	public static LightFallRect GetCameraRect() {
		if ( !s_IsCameraRectUpToDate ) {
			s_IsCameraRectUpToDate = true;

			if ( Singletons.camera2d != null ) {
				s_CameraRect = Singletons.camera2d.GetWorldViewportForPPM( Singletons.camera2d.pixelsPerMeter );
			}
			else {
				s_CameraRect = new LightFallRect();
			}
		}

		return s_CameraRect;
	}

	public static bool PlayedSoundThisFrame( string clipName ) {
		return s_SoundsPlayedThisFrame.Contains( clipName );
	}

	private void Start() {
		// The camera animator is looked up once here. PlayCameraAnimationState and
		// SetCameraAnimationTrigger do nothing while it is null.
		this.camAnim = Singletons.camera2d == null ? null : Singletons.camera2d.GetComponentInHierarchy<Animator>();

		Singletons.noxState.onDeathTeleport += this.ResetOnDeath;

		if ( this.isNoxGhost ) {
			// The ghost samples on the same tick type as the ghost timer, so the dt used in
			// OnGhostUpdate matches its movement.
			if ( Singletons.ghost.timeType == GameUpdate.ETimerType.FixedTime ) {
				Singletons.gameUpdate.onFixedUpdate += this.OnGhostUpdate;
			}
			else {
				Singletons.gameUpdate.onUpdate += this.OnGhostUpdate;
			}
		}

		if ( this.listenToPauseEvents ) {
			GameMode.onPauseStateChanged += this.OnPause;
		}

		// 8/14/2015: this is safe because camera2d is always made prior to any references to this object
		// 8/16/2015: hmm, I don't think we really need screen space accuracy since it's only being used to
		// deactivate sounds from events that are really offscreen.
		if ( !s_IsRegisteredToUpdate ) {
			// Only the first instance to start hooks the shared early update, and it is never
			// unhooked. Camera2d is dereferenced here without a null check.
			s_IsRegisteredToUpdate = true;

			if ( Singletons.camera2d.isFixedUpdate ) {
				EarlyUpdater.onFixedUpdate += OnEarlyUpdate;
			}
			else {
				EarlyUpdater.onUpdate += OnEarlyUpdate;
			}
		}
	}

	/// <summary>
	/// Shakes, timers and sounds are stopped before the object goes away so no callback reaches a
	/// destroyed instance.
	/// </summary>
	private void OnDestroy() {
		this.defaultCameraShake.Stop();

		// 8/11/2015: if the shake isn't already stopped, manually stop it now because this object will be soon unloaded.
		if ( this.currentShake != null ) {
			this.currentShake.shake.Stop();
		}

		// manually stop each timer to prevent MissingReferenceExceptions from being thrown in some cases
		for ( int a = 0; a < this.particleEvents.Length; ++a ) {
			this.particleEvents[a].timer.SafeCancel();
		}
		for ( int a = 0; a < this.stopAudioTimers.Count; ++a ) {
			this.stopAudioTimers[a].SafeCancel();
		}
		this.stopAudioTimers.Clear();

		this.StopAllRememberedSounds();

		// 4/15/2015: try to stop all memory leaks that would happen with us being destroyed
		if ( Singletons.noxState != null ) {
			Singletons.noxState.onDeathTeleport -= this.ResetOnDeath;
		}
		if ( Singletons.gameUpdate != null ) {
			// Both handlers are removed because Start subscribed to only one of them, depending on
			// the ghost's timer type.
			Singletons.gameUpdate.onFixedUpdate -= this.OnGhostUpdate;
			Singletons.gameUpdate.onUpdate -= this.OnGhostUpdate;
		}

		GameMode.onPauseStateChanged -= this.OnPause;
	}

	// 6/10/2015: cleanup vital for reactivating this gameobject and no longer getting notifiers to our events like sounds
	private void ResetOnDeath() {
		if ( this.stopDefaultShakeOnDeath ) {
			this.defaultCameraShake.Stop();
		}

		if ( this.currentShake != null && this.currentShake.stopOnDeath ) {
			this.currentShake.shake.Stop();
		}

		if ( this.stopRememberedSoundsOnDeath ) {
			this.StopAllRememberedSounds();
		}

		for ( int a = 0; a < this.particleEvents.Length; ++a ) {
			if ( this.particleEvents[a].stopOnDeath ) {
				this.StopParticles_Internal( this.particleEvents[a] );
			}
		}
	}

	public void RefreshCachedRenderers() {
		this.renderers = this.GetComponentsInHierarchy<Renderer>();
	}

	public void PlayNoxFootstepSFX() {
		if ( this.forcePlayIfOnScreen && !this.IsOnScreen() ) {
			return;
		}

		if ( this.isNoxGhost ) {
			Singletons.noxController.PlayGhostFoostepSFX( this.GetBounds(), this.GetAverageGhostVelocity(), this.doDrawGhostDebug );
		}
		else {
			Singletons.noxController.PlayFootstepSFX();
		}
	}

	public void PlayGroup( string clipName ) {
		if ( this.forcePlayIfOnScreen && !this.IsOnScreen() ) {
			return;
		}

		this.PlayAudioGroup_Internal( clipName );
	}

	/// <summary>
	/// This only calls PlayGroup. Nothing delays the sound by a frame here.
	/// </summary>
	public void PlayAudioAfterOneFrameIfUnityEditor( string clipName ) {
		this.PlayGroup( clipName );
	}

	public void PlayAndRememberAudio( string clipName ) {
		if ( this.forcePlayIfOnScreen && !this.IsOnScreen() ) {
			return;
		}

		this.PlayAndRememberAudio_Internal( clipName );
	}

	public void PlayAudioIfOnScreen( string clipName ) {
		if ( this.IsOnScreen() ) {
			this.PlayAudioGroup_Internal( clipName );
		}
	}

	public void PlayAndRememberAudioIfOnScreen( string clipName ) {
		if ( this.IsOnScreen() ) {
			this.PlayAndRememberAudio_Internal( clipName );
		}
	}

	/// <summary>
	/// Without an AnimEventPlayAudioParams asset this falls back to a plain PlayGroup with the
	/// string parameter.
	/// </summary>
	public void PlayAudioWithParams( AnimationEvent e ) {
		AnimEventPlayAudioParams actingParams = e.objectReferenceParameter as AnimEventPlayAudioParams;

		if ( actingParams != null ) {
			SoundData sd;
			bool hadSound = this.sounds.TryGetValue( e.stringParameter, out sd );

			// don't play a new sound until it's done
			if ( actingParams.ignoreIfAlreadyPlaying && hadSound ) {
				return;
			}
			if ( actingParams.ignoreIfAlreadyPlayedThisFrame && PlayedSoundThisFrame( e.stringParameter ) ) {
				return;
			}

			if ( this.forcePlayIfOnScreen && !this.IsOnScreen() ) {
				return;
			}
			if ( actingParams.playIfOnScreenOnly && !this.IsOnScreen() ) {
				return;
			}

			PlaySoundResult sound;
			if ( actingParams.rememberSound ) {
				if ( hadSound ) {
					// Only the previous instance of the same clip is stopped before the new one
					// replaces it in the map.
					sd.SafeStop();
				}

				s_SoundsPlayedThisFrame.Add( e.stringParameter );
				sound = Singletons.audio.PlaySound( e.stringParameter );
				this.sounds[e.stringParameter] = new SoundData( this, sound );
			}
			else {
				s_SoundsPlayedThisFrame.Add( e.stringParameter );
				sound = Singletons.audio.PlaySound( e.stringParameter );
			}

			const float kApproxFadeTime = 0.001f;
			// A fade of 0.001 seconds or less sets the group volume directly instead of fading.
			if ( actingParams.volume.fade.IsApproxOrLess( 0.0f, kApproxFadeTime ) ) {
				Singletons.audio.SetGroupToVolume( e.stringParameter, actingParams.volume.volume );
			}
			else {
				Singletons.audio.FadeSoundTo( e.stringParameter, actingParams.volume.volume, actingParams.volume.fade );
			}
		}
		else {
			this.PlayGroup( e.stringParameter );
		}
	}

	public void PlaySoundAtPosition( SoundPositionInfo info ) {
		// A negative minNoxDistance turns off the distance gate. Otherwise the squared XY distance
		// is compared so no square root is needed, e.g. 5 becomes 25.
		if ( this.minNoxDistance < 0 || ( Singletons.noxController.transform.position.SqDistanceXY( this.transform.position ) < ( this.minNoxDistance * this.minNoxDistance ) ) ) {
			s_SoundsPlayedThisFrame.Add( info.soundToPlay );
			Singletons.audio.PlaySoundAtLocation( info.soundToPlay, this.transform.position, info.minRadius, info.maxRadius, info.minVolume, info.maxVolume );
		}
	}

	public void PlayPrologueAudio( string clip ) {
		if ( this.forcePlayIfOnScreen && !this.IsOnScreen() ) {
			return;
		}

		s_SoundsPlayedThisFrame.Add( clip );
		// Kept so OnPause can pause and resume this one sound.
		this.prologueSfx = Singletons.audio.PlaySound( clip );
	}

	public void StopGroup( string clipName ) {
		Singletons.audio.StopAllOfSound( clipName );
	}

	public void StopRememberedAudio( string clipName ) {
		SoundData sd;
		if ( this.sounds.TryGetValue( clipName, out sd ) ) {
			sd.wasStopped = true;
			sd.SafeStop();
			this.sounds.Remove( clipName );
		}
	}

	public void StopAudioGroupWithFade( AnimationEvent e ) {
		Singletons.audio.FadeSoundTo( e.stringParameter, 0.0f, e.floatParameter );

		// stop immediately after fade finished
		TimerWrapper wrapper = new TimerWrapper();
		this.stopAudioTimers.Add( wrapper );

		// The group is stopped once the fade ends. The timer is tracked so OnDestroy can cancel it
		// first.
		wrapper.StartAutoTimer( e.floatParameter, () => {
			this.stopAudioTimers.Remove( wrapper );
			this.StopGroup( e.stringParameter );
		}, isRealtime: true, type: GameUpdate.ETimerType.Time );
	}

	public void StopRememberedAudioWithFade( AnimationEvent e ) {
		SoundData sd;
		if ( this.sounds.TryGetValue( e.stringParameter, out sd ) && !sd.wasStopped ) {
			Action stopAction = () => {
				sd.SafeStop();
				this.sounds.Remove( e.stringParameter );
			};

			sd.wasStopped = true;
			// A sound that is no longer playing is removed at once. Otherwise it fades, with a
			// timer as a fallback stop in case it is interrupted.
			if ( sd.sound.IsPlaysingSafe() ) {
				sd.sound.ActingVariation.FadeOutNow( e.floatParameter );

				// 8/13/2015: safety measure in edge case where sound is interrupted
				sd.stopTimer = new TimerWrapper();
				sd.stopTimer.StartAutoTimer( e.floatParameter, stopAction, isRealtime: true, type: GameUpdate.ETimerType.Time );
			}
			else {
				stopAction();
			}
		}
	}

	public void StopAllRememberedSounds() {
		// In the shared pool only entries this instance created are removed. Keys are buffered
		// because a Dictionary cannot be changed while it is being enumerated.
		if ( this.useSharedRememberedAudioPool ) {
			// we cannot simply iterate and clear all because another event caller might be playing audio from another AnimationEventUtility.
			// instead, we must record any strings we should clear, then go back and clear them safely.
			s_StringsBuffer.Clear();

			var all = this.sounds;
			foreach ( KeyValuePair<string, SoundData> pair in all ) {
				if ( pair.Value.caller == this ) // only act of sounds created by us
				{
					pair.Value.wasStopped = true;
					s_StringsBuffer.Add( pair.Key );
					pair.Value.SafeStop();
				}
			}

			for ( int a = 0; a < s_StringsBuffer.Count; ++a ) {
				all.Remove( s_StringsBuffer[a] );
			}
		}
		else {
			var all = this.sounds;
			foreach ( KeyValuePair<string, SoundData> pair in all ) {
				pair.Value.wasStopped = true;
				pair.Value.SafeStop();
			}

			all.Clear();
		}
	}

	// mark all as stopped, but fade them out over time
	public void FadeOutAllRememberedAudio( float fadeDuration ) {
		var all = this.sounds;
		foreach ( KeyValuePair<string, SoundData> pair in all ) {
			String snd = pair.Key;
			SoundData sd = pair.Value;

			if ( sd.caller == this && !sd.wasStopped ) {
				// Removal is deferred to a timer or the end of the frame, never done inside this
				// foreach, which would throw.
				Action act = () => {
					sd.SafeStop();
					all.Remove( snd );
				};

				sd.wasStopped = true;
				if ( sd.sound.IsPlaysingSafe() && !fadeDuration.IsApproxOrLess( 0.0f, 0.001f ) ) {
					sd.sound.ActingVariation.FadeOutNow( fadeDuration );

					sd.stopTimer = new TimerWrapper();
					sd.stopTimer.StartAutoTimer( fadeDuration, act, true, GameUpdate.ETimerType.Time );
				}
				else {
					Singletons.gameUpdate.DoAtEndOfFrame( act );
				}
			}
		}
	}

	private void PlayAudioGroup_Internal( string clipName ) {
		s_SoundsPlayedThisFrame.Add( clipName );
		Singletons.audio.PlaySound( clipName );
	}

	private void PlayAndRememberAudio_Internal( string clipName ) {
		SoundData sd;
		if ( this.sounds.TryGetValue( clipName, out sd ) ) {
			sd.SafeStop();
		}

		s_SoundsPlayedThisFrame.Add( clipName );
		PlaySoundResult sound = Singletons.audio.PlaySound( clipName );
		this.sounds[clipName] = new SoundData( this, sound );
	}

	private void PlayProxy( AnimationEvent e ) {
		// Finds the first configured event whose id equals the event's int parameter. An unmatched
		// id does nothing.
		int index = Array.FindIndex( this.events, ( ee => ee.id == e.intParameter ) );

		if ( index >= 0 ) {
			this.events[index].callback.SafeInvoke( e );
		}
	}

	public void PlayDefaultCameraShake() {
		this.defaultCameraShake.Start();
	}

	private AnimEventCameraShake currentShake;

	public void PlayCameraShake( AnimationEvent e ) {
		AnimEventCameraShake shake = e.objectReferenceParameter as AnimEventCameraShake;
		if ( shake == null || shake.shake == null ) {
			return;
		}

		// 7/12/2015: optimization to avoid staying in a coroutine for longer than needed by killing the old camera shake
		if ( shake.cancelOldShake && this.currentShake != null ) {
			this.currentShake.shake.Stop();
		}

		this.currentShake = shake;
		this.currentShake.shake.Start();
	}

	public void PlayOneShotShake( AnimationEvent e ) {
		// The int parameter is the shake duration. Zero or less skips the shake, and a magnitude
		// near zero defaults to 1.
		if ( e.intParameter <= 0 ) {
			return;
		}

		Singletons.camera2d.Shake(
			false/*isVertical*/, e.floatParameter.IsApproxOrLess( 0.0f, 0.001f ) ? 1.0f : e.floatParameter/*magnitude*/, 1.0f/*ramp*/, e.intParameter/*duration*/
		);
	}

	private Animator camAnim;

	public void PlayCameraAnimationState( string stateName ) {
		if ( this.camAnim == null || String.IsNullOrEmpty( stateName ) ) {
			return;
		}

		this.camAnim.Play( stateName );
	}

	public void SetCameraAnimationTrigger( string trigger ) {
		if ( this.camAnim == null || String.IsNullOrEmpty( trigger ) ) {
			return;
		}

		this.camAnim.SetTrigger( trigger );
	}

	// particle.Play() starts system. Assumes the system has loop enabled.
	// Have option for clearing particles when done. System will still only stop if it is set to loop. Will start again when played later.
	private void PlayParticles_Internal( int index, float durationOverride = 0.0f ) {
		ParticleEvent ev = this.particleEvents[index];
		bool shouldAutoStop;
		// Non-looping systems end on their own, so no timer is set.
		if ( !ev.particles.main.loop ) {
			shouldAutoStop = false;
		}
		// use the event's own duration
		else if ( durationOverride.IsApproxEqual( 0.0f, 0.001f ) ) {
			shouldAutoStop = ev.hasDuration && !ev.duration.IsApproxOrLess( 0.0f, 0.001f );
			durationOverride = ev.duration;
		}
		// must auto stop because a duration override was specified
		else {
			shouldAutoStop = true;
		}

		// stop old event and play new one
		if ( ev.stopOldParticles ) {
			this.StopParticles_Internal( ev );
		}

		// When stopOldParticles is off, a system that is already playing keeps running, but its
		// timer is restarted.
		if ( !ev.particles.isPlaying ) {
			ev.particles.Play();
		}

		// time to schedule auto stop
		if ( shouldAutoStop ) {
			ev.timer.StartAutoTimer( durationOverride, () => {
				this.StopParticles_Internal( ev );
			}, isRealtime: true, type: GameUpdate.ETimerType.Time );
		}
	}

	private void StopParticles_Internal( ParticleEvent e ) {
		if ( e.particles != null && e.particles.isPlaying ) {
			e.particles.Stop();

			if ( e.clearOnStop ) {
				e.particles.Clear();
			}
		}

		e.timer.SafeCancel();
	}

	public void PlayParticlesForDuration( AnimationEvent e ) {
		if ( e.intParameter < 0 || e.intParameter >= this.particleEvents.Length ) {
			return;
		}

		this.PlayParticles_Internal( e.intParameter, e.floatParameter );
	}

	public void PlayParticles( int index ) {
		if ( index < 0 || index >= this.particleEvents.Length ) {
			return;
		}

		this.PlayParticles_Internal( index );
	}

	public void StopParticles( AnimationEvent e ) {
		if ( e.intParameter < 0 || e.intParameter >= this.particleEvents.Length ) {
			return;
		}

		this.StopParticles_Internal( this.particleEvents[e.intParameter] );
	}

	private void OnGhostUpdate( float dt ) {
		if ( !this.isNoxGhost || !this.isActiveAndEnabled ) {
			return;
		}

		// The history is allocated lazily and resized to NUM_GHOST_POSISITIONS, keeping existing
		// samples.
		if ( this.lastGhostVelos == null ) {
			this.lastGhostVelos = new Vector2[NUM_GHOST_POSISITIONS];
			for ( int a = 0; a < NUM_GHOST_POSISITIONS; ++a ) {
				this.lastGhostVelos[a] = Vector2.zero;
			}
		}
		else if ( this.lastGhostVelos.Length != NUM_GHOST_POSISITIONS ) {
			Vector2[] swp = this.lastGhostVelos;
			this.lastGhostVelos = new Vector2[NUM_GHOST_POSISITIONS];
			for ( int a = 0; a < NUM_GHOST_POSISITIONS; ++a ) {
				if ( a < swp.Length ) {
					this.lastGhostVelos[a] = swp[a];
				}
				else {
					this.lastGhostVelos[a] = Vector2.zero;
				}
			}
		}

		// shift all positions
		for ( int a = 0; a < NUM_GHOST_POSISITIONS; ++a ) {
			int next = a + 1;
			if ( next < NUM_GHOST_POSISITIONS ) {
				this.lastGhostVelos[a] = this.lastGhostVelos[next];
			}
			else {
				this.lastGhostVelos[a] = ( this.transform.position - this.lastPos ).ToVector2() / dt;
			}
		}

		this.lastPos = this.transform.position;
	}

	private Vector2 GetAverageGhostVelocity() {
		if ( this.isNoxGhost && this.lastGhostVelos != null && this.lastGhostVelos.Length > 0 ) {
			Vector2 vel = Vector2.zero;
			for ( int a = 0; a < this.lastGhostVelos.Length; ++a ) {
				vel += this.lastGhostVelos[a];
			}

			// Mean of the last four per-tick velocities, used to smooth footstep direction.
			vel /= (float)this.lastGhostVelos.Length;
			return vel;
		}

		return Vector2.zero;
	}

	public bool IsOnScreen() {
		var shrunk = GetCameraRect();
		return shrunk.IsNonZeroSize() && shrunk.Overlaps( this.GetBounds(), 0.001f );
	}

	public bool IsOnScreen( Vector2 shrinkScreenPct ) {
		LightFallRect shrunk = GetCameraRect();

		if ( shrunk.IsNonZeroSize() ) {
			// Shrink amounts are fractions of the rect size, e.g. x 0.1 on a width of 20 shrinks
			// by 2.
			shrunk.Shrink( shrinkScreenPct.x * shrunk.width, shrinkScreenPct.y * shrunk.height );
			return shrunk.Overlaps( this.GetBounds(), 0.001f );
		}

		return false;
	}

	// 8/14/2015: takes a 'safety measure' smaller reference rect to check for onscreen as a percentage
	public bool IsOnScreen( Vector2 shrinkScreenPct, out LightFallRect bounds ) {
		LightFallRect shrunk = GetCameraRect();

		bounds = this.GetBounds();
		if ( shrunk.IsNonZeroSize() ) {
			shrunk.Shrink( shrinkScreenPct.x * shrunk.width, shrinkScreenPct.y * shrunk.height );
			return shrunk.Overlaps( bounds, 0.001f );
		}

		return false;
	}

	public LightFallRect GetBounds() {
		var rect = new LightFallRect();
		// Renderers are cached on first use. Destroyed ones are skipped, but new children are not
		// picked up until RefreshCachedRenderers is called.
		if ( this.renderers == null ) {
			this.RefreshCachedRenderers();
		}

		for ( int a = 0; a < this.renderers.Count; ++a ) {
			// 6/11/2015: fix for destroyed objects. Worked fine before because it was lazily using a
			// list of arrays of Renderer.
			if ( this.renderers[a] != null ) {
				rect.Encapsulate( this.renderers[a].bounds );
			}
		}

		return rect;
	}

	private void OnPause( bool isPaused ) {
		if ( isPaused ) {
			// pause the saved prologue sound
			if ( this.prologueSfx.IsValid() ) {
				this.prologueSfx.ActingVariation.Pause();
			}
		}
		else if ( this.prologueSfx.IsValid() && AudioUtil.IsAudioPaused( this.prologueSfx.ActingVariation.VarAudio ) ) {
			this.prologueSfx.ActingVariation.VarAudio.Play();

			if ( this.prologueSfx.ActingVariation.VariationUpdater != null ) {
				this.prologueSfx.ActingVariation.VariationUpdater.enabled = true;
			}
		}
	}
}
