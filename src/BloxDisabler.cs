/*
 * A zone that stops the blox object from respawning while the player is inside it and the zone is
 * active. It can also unspawn blox on entry, and turns on the audio deafened mode with enter, loop
 * and exit sounds. Two flags drive all effects: isActive, changed only through SetActive, and
 * isRestrictingBlox, which is true while the player is inside. RestrictBlox, StopRestrictingBlox
 * and SetActive each bring canRespawn, deafened mode and the camera animation in line with both
 * flags. A death teleport ends the restriction and can restore a preset activation state.
 */
using DarkTonic.MasterAudio;
using UnityEngine;

[RequireComponent(typeof(Collider2D))]
public class BloxDisabler : MonoBehaviour
{
	public bool despawnBloxWhenNoxEnters = true;

	public bool despawnBloxOnContact = true;

	public bool autoHandleActivation = true;

	public bool activeOnDeath = true;

	public bool deactivateOnStart;

	public bool resetActivationOnDeath;

	private AnimateCameraOnContact camAnim;

	private bool wasStarted;

	private bool hasEnabledDeafenedMode;

	private PlaySoundResult sfx;

	private const string ACTIVE_ANIM_PARAM = "IsActive";

	public bool isActive { get; private set; }

	public bool isRestrictingBlox { get; private set; }

	public Collider2D cachedCollider { get; private set; }

	public Animator cachedAnimator { get; private set; }

	private void Awake()
	{
		// Unity runs OnEnable before Start on the first enable, so this flag keeps OnEnable from
		// activating the zone before Start has applied deactivateOnStart.
		wasStarted = false;
		hasEnabledDeafenedMode = false;
		cachedCollider = GetComponent<Collider2D>();
		cachedAnimator = GetComponent<Animator>();
		camAnim = GetComponent<AnimateCameraOnContact>();
	}

	private void Start()
	{
		wasStarted = true;
		// This seeds isActive with the opposite of the target state so that SetActive's early
		// return cannot skip the first call. For example, with deactivateOnStart true, isActive
		// starts true and Deactivate really runs, setting the animator, camera and audio.
		isActive = deactivateOnStart;
		if (deactivateOnStart)
		{
			Deactivate();
		}
		else
		{
			Activate();
		}
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		// If the zone is destroyed with the player inside, this hands canRespawn back and turns
		// deafened mode off.
		StopRestrictingBlox();
		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		StopRestrictingBlox();
		if (resetActivationOnDeath)
		{
			// The restriction has already ended here, so SetActive only updates the camera, the
			// animator and audio, and leaves canRespawn alone.
			SetActive(activeOnDeath);
		}
	}

	private void OnEnable()
	{
		if (wasStarted && autoHandleActivation)
		{
			Activate();
		}
	}

	private void OnDisable()
	{
		// When this runs from OnDisable, isActiveAndEnabled is already false, so SetActive skips
		// the animator bool. It still releases canRespawn if the player is inside.
		if (autoHandleActivation)
		{
			Deactivate();
		}
	}

	private void OnCollisionEnter2D(Collision2D col)
	{
		HandleCollisionEnter(col.collider);
	}

	private void OnTriggerEnter2D(Collider2D col)
	{
		HandleCollisionEnter(col);
	}

	private void OnCollisionExit2D(Collision2D col)
	{
		HandleCollisionExit(col.collider);
	}

	private void OnTriggerExit2D(Collider2D col)
	{
		HandleCollisionExit(col);
	}

	private void HandleCollisionEnter(Collider2D col)
	{
		// A Blox-tagged collider is unspawned at once; any other tag is only checked for Player.
		if (despawnBloxOnContact && col.CompareTag("Blox"))
		{
			Singletons.noxBlox.blox.UnSpawn();
		}
		else if (col.CompareTag("Player"))
		{
			RestrictBlox();
		}
	}

	private void HandleCollisionExit(Collider2D col)
	{
		if (col.CompareTag("Player"))
		{
			StopRestrictingBlox();
		}
	}

	private void RestrictBlox()
	{
		// The guard makes repeated enters idempotent, since both trigger and collision callbacks
		// feed in here.
		if (!isRestrictingBlox)
		{
			isRestrictingBlox = true;
			// The player is tracked even while the zone is inactive, so that a later
			// SetActive(true) can apply the restriction at once.
			SetDeafenedMode(isActive);
			if (isActive)
			{
				if (despawnBloxWhenNoxEnters)
				{
					Singletons.noxBlox.blox.UnSpawn();
				}
				Singletons.noxBlox.blox.canRespawn = false;
			}
		}
	}

	private void StopRestrictingBlox()
	{
		if (isRestrictingBlox)
		{
			isRestrictingBlox = false;
			SetDeafenedMode(false);
			// canRespawn is handed back only if the zone is active, because an inactive zone never
			// took it away.
			if (isActive)
			{
				Singletons.noxBlox.blox.canRespawn = true;
			}
		}
	}

	public void Activate()
	{
		SetActive(true);
	}

	public void Deactivate()
	{
		SetActive(false);
	}

	public void SetActive(bool enable)
	{
		// Activate and Deactivate do nothing when the state is unchanged.
		if (isActive == enable)
		{
			return;
		}
		isActive = enable;
		if (camAnim != null)
		{
			camAnim.enabled = isActive;
			// When the zone switches on with the player already inside, the camera animation is
			// forced unless it is already playing.
			if (isActive && isRestrictingBlox && !camAnim.isPlaying)
			{
				camAnim.ForceTrigger();
			}
		}
		SetDeafenedMode(isActive && isRestrictingBlox);
		if (cachedAnimator != null && base.isActiveAndEnabled)
		{
			cachedAnimator.SetBool("IsActive", isActive);
		}
		if (isActive)
		{
			if (isRestrictingBlox)
			{
				// If the zone turns on while the player is inside, this repeats the entry
				// behaviour. With despawnBloxWhenNoxEnters false, the blox is still unspawned when
				// despawnBloxOnContact is set and this collider's bounds overlap the bounds of the
				// blox's nav area.
				if (despawnBloxWhenNoxEnters)
				{
					Singletons.noxBlox.blox.UnSpawn();
				}
				else if (despawnBloxOnContact)
				{
					if (cachedCollider != null)
					{
						LightFallRect rect = (LightFallRect)cachedCollider.bounds.ToRect();
						LightFallRect bounds = Singletons.noxBlox.blox.navArea.area.GetBounds();
						if (rect.Overlaps(bounds))
						{
							Singletons.noxBlox.blox.UnSpawn();
						}
					}
				}
				Singletons.noxBlox.blox.canRespawn = false;
			}
		}
		else if (isRestrictingBlox)
		{
			Singletons.noxBlox.blox.canRespawn = true;
		}
	}

	private void SetDeafenedMode(bool active)
	{
		// The cached flag means each transition plays its enter or exit sound once. For example,
		// RestrictBlox on an inactive zone passes false while the flag is already false, so no
		// exit sound plays.
		if (active == hasEnabledDeafenedMode)
		{
			return;
		}
		hasEnabledDeafenedMode = active;
		Singletons.audio.SetDeafenedMode(hasEnabledDeafenedMode);
		if (hasEnabledDeafenedMode)
		{
			Singletons.audio.PlaySound("NoBloxZone_Enter");
			sfx = Singletons.audio.PlaySound("NoBloxZone_Active_Loop");
			return;
		}
		// The stored loop fades out over 0.5 seconds only when the helper reports that it is still
		// playing.
		if (LightfallExtensions.IsPlaysingSafe(sfx))
		{
			sfx.ActingVariation.FadeOutNow(0.5f);
		}
		Singletons.audio.PlaySound("NoBloxZone_Exit");
	}
}
