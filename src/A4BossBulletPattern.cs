using System;
using UnityEngine;
using DarkTonic.MasterAudio;

/// <summary>
/// Defines a pattern of bullets that can shoot for different clock times, singularly or in pairs.
/// </summary>
public class A4BossBulletPattern : MonoBehaviour
{
	/// <summary>
	/// Used to color the gizmos we draw.
	/// </summary>
	public static readonly Color GIZMO_PREVIEW_COLOR = Color.black;

	/// <summary>
	/// How big the sphere is that gets drawn at pattern spawn points.
	/// </summary>
	public const float GIZMO_PREVIEW_RADIUS = 0.5f;

	/// <summary>
	/// Duration of the fadeout before stopping the sound.
	/// </summary>
	private const float AUDIO_FADE_OUT_TIME = 0.5f;

	/// <summary>
	/// The name of the sound in the sound library to play when the pattern is started.
	/// </summary>
	public string audioOnFire = string.Empty;

	/// <summary>
	/// Whether the sound should be a loop or one-shot.
	/// </summary>
	public bool isAudioLoop = false;

	/// <summary>
	/// The speeds the projectiles should be spawned at.
	/// </summary>
	public DifficultyDependentFloat speed = new DifficultyDependentFloat { normal = 20f, hard = 20f };

	// Reference to the MasterAudio variation, so we can stop it later
	private PlaySoundResult oneShotSfx;
	private PlaySoundResult sfxLoop;

	// Reference to the fade out timer, so we can cancel it when a boss is about to die
	private TimerWrapper oneShotTimer;
	private TimerWrapper loopTimer;

	// Starts every spawn point's timer chain, onFinished is called once all of them are done
	public void Fire(PathologicalGames.SpawnPool pool, Transform pooledPrefab, Action onFinished)
	{
		// Can't spawn anything then
		if (data == null)
			return;
		if (!pooledPrefab)
			return;

		// Play the sound
		PlaySfx();

		// The speed is picked once for the whole wave
		float pSpeed = speed.Get();
		// Built once per wave so every spawn point fires with the same speed even if difficulty
		// changes mid-wave.
		Action<A4BossBulletSpawn> onSpawnBullet = (A4BossBulletSpawn spawn) =>
		{
			if (!spawn)
				return;

			spawn.Fire(pool, pooledPrefab, pSpeed);
		};

		// If every single timer has been raised, call the callback
		int numCallbacks = data.Length;
		// Each spawn point reports exactly once, either finished or canceled, so the count reaches
		// data.Length only after all have ended.
		int numReceived = 0;
		// Guards against a late extra report calling onFinished a second time.
		bool isDone = false;
		Action onSpawnFinished = () =>
		{
			if (!isDone)
			{
				numReceived++;
				// With an empty data array no callback ever arrives, so onFinished is never called
				// and the sound keeps playing.
				if (numReceived >= numCallbacks)
				{
					isDone = true;
					StopSfx();
					onFinished.SafeInvoke();
				}
			}
		};

		// Start the spawn timers
		for (int i = 0; i < data.Length; i++)
		{
			// The same callback serves as both finish and cancel, so a canceled or empty chain
			// still counts toward completion.
			data[i].StartTimerChain(onSpawnBullet, onSpawnFinished, onSpawnFinished);
		}
	}

	// Stops the sound and the chain timers
	public void CancelCurrentWave()
	{
		// Passing true also fades out a one-shot sound, which a normal finish leaves to play out.
		StopSfx(true);

		if (data == null)
			return;

		for (int i = 0; i < data.Length; i++)
		{
			data[i].CancelTimer();
		}
	}

	/// <summary>
	/// Datums about the individual timers in the sequence
	/// </summary>
	[Serializable] public class PatternSpawnPoint
	{
		public A4BossBulletSpawn[] spawns = new A4BossBulletSpawn[0];
		public DifficultyDependentFloat[] delays = new DifficultyDependentFloat[0];

		/// <summary>
		/// Any value from 0 to delays.Length - 1 is the delay currently being timed.
		/// </summary>
		private int currentIndex = -1; // -1 indicates we're not timing the chain
		private TimerWrapper timer = new TimerWrapper();

		// These are null before the timers get played
		private Action onFinished;
		private Action onCanceled;
		private Action<A4BossBulletSpawn> onSpawnBullet;

		/// <summary>
		/// Starts the timer chain. Returns false if no timers could be played.
		/// onShouldSpawnBullet is called whenever a bullet delay timer finishes.
		/// onAllBulletsSpawned is called when the last bullet delay timer finishes.
		/// onCanceled is called if the timer chain sequence gets aborted.
		/// </summary>
		public bool StartTimerChain(Action<A4BossBulletSpawn> onShouldSpawnBullet, Action onAllBulletsSpawned, Action onSpawnCanceled)
		{
			// No delays can be played
			if (delays == null || delays.Length < 1)
			{
				// Reported as a cancel so the pattern's counter still advances for this point.
				onSpawnCanceled.SafeInvoke();
				return false;
			}

			// Start the delay as is
			currentIndex = 0;
			onSpawnBullet = onShouldSpawnBullet;
			onFinished = onAllBulletsSpawned;
			onCanceled = onSpawnCanceled;

			StartCurrentTimer();
			return true;
		}

		/// <summary>
		/// Is there a timer currently being counted?
		/// </summary>
		public bool IsTimerRunning()
		{
			return currentIndex >= 0 && currentIndex < delays.Length && timer.IsRunningSafe();
		}

		/// <summary>
		/// Cancels the current timer, if any.
		/// </summary>
		public void CancelTimer()
		{
			// Taken before the reset below, because clearing currentIndex would make
			// IsTimerRunning false.
			bool wasRunning = IsTimerRunning();

			currentIndex = -1;
			timer.SafeCancel();

			// The chain was actually interrupted
			if (wasRunning)
			{
				// Cleared before the cancel callback runs, so a stale timer can no longer spawn
				// bullets or report finishing.
				onSpawnBullet = null;
				onFinished = null;
				LightfallUtilities.SafeInvokeAndNull(ref onCanceled);
			}
		}

		private void StartCurrentTimer()
		{
			timer.StartAutoTimer(delays[currentIndex].Get(), MoveToNextTimer);
		}

		private void MoveToNextTimer()
		{
			// Spawn the bullets
			for (int i = 0; i < spawns.Length; i++)
			{
				// Bullets fire after each delay, not before the first, so with three delays every
				// spawn fires three times.
				onSpawnBullet.SafeInvoke(spawns[i]);
			}

			// Start the next timer
			if (++currentIndex < delays.Length)
			{
				StartCurrentTimer();
			}
			else
			{
				currentIndex = -1;
				onSpawnBullet = null;
				// Cleared so a later CancelTimer cannot report a cancel for a chain that already
				// finished.
				onCanceled = null;
				LightfallUtilities.SafeInvokeAndNull(ref onFinished);
			}
		}
	}

	[SerializeField] private PatternSpawnPoint[] data = new PatternSpawnPoint[0];

	private void Awake()
	{
		oneShotTimer = new TimerWrapper();
		loopTimer = new TimerWrapper();
	}

	private void Start()
	{
		// Player deaths end the sound without waiting for the wave to finish.
		if (Singletons.noxState)
			Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		oneShotSfx.SafeStop();
		sfxLoop.SafeStop();
		oneShotTimer.SafeCancel();
		loopTimer.SafeCancel();

		if (Singletons.noxState)
			Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		StopSfx(true);
	}

	private void PlaySfx()
	{
		// Stops any fade-out still pending so it cannot stop the sound that is about to start.
		oneShotTimer.SafeCancel();
		loopTimer.SafeCancel();

		if (!string.IsNullOrEmpty(audioOnFire))
		{
			if (isAudioLoop)
			{
				sfxLoop = Singletons.audio.PlaySound(audioOnFire);
			}
			else
			{
				oneShotSfx = Singletons.audio.PlaySound(audioOnFire);
			}
		}
	}

	private void StopSfx(bool stopEvenIfOneShotSfx = false)
	{
		// Fade out the loop and stop it after that's done
		if (sfxLoop.IsPlaysingSafe())
		{
			sfxLoop.ActingVariation.FadeToVolume(0f, AUDIO_FADE_OUT_TIME);
			// The loop only fades here; the timer stops it once the fade has had time to finish.
			loopTimer.StartAutoTimer(AUDIO_FADE_OUT_TIME, () => sfxLoop.SafeStop());
		}

		// Same thing if you want to stop the one shot instantly
		if (stopEvenIfOneShotSfx && oneShotSfx.IsPlaysingSafe())
		{
			oneShotSfx.ActingVariation.FadeToVolume(0f, AUDIO_FADE_OUT_TIME);
			oneShotTimer.StartAutoTimer(AUDIO_FADE_OUT_TIME, () => oneShotSfx.SafeStop());
		}
	}
}
