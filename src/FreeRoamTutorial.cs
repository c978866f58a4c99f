/*
 * While active, shows a visual copy of the blox gliding from spawn to target whenever the real
 * blox enters free control, and hides the copy on any other mode. The copy is instantiated once
 * and reused. A single tween id tracks the running move, so a new show or a hide stops the
 * previous one. The tutorial deactivates when the chosen laser touches the blox while it is in
 * free control.
 */
using UnityEngine;

public class FreeRoamTutorial : BaseInputTutorial
{
	public Transform spawn;

	public Transform target;

	public float tweenTime = 1.0f;

	public ETweenFunctions tweenMethod = ETweenFunctions.QuadEaseInOut;

	public GameObject bloxVisualPrefab;

	public Laser deactivateOnContactWith;

	GameObject blox;

	/// <summary>
	/// This is -1 when no tween is running; HideBlox and OnBloxPosTweenDone reset it.
	/// </summary>
	int tweenId;

	protected virtual void Awake()
	{
		tweenId = -1;
	}

	protected override void Start()
	{
		base.Start();
		Blox.onControlModeChanged += this.OnBloxControlModeChanged;

		if(deactivateOnContactWith != null)
		{
			deactivateOnContactWith.onContact += this.OnLaserContact;
		}
	}

	protected override void OnDestroy()
	{
		HideBlox();

		Blox.onControlModeChanged -= this.OnBloxControlModeChanged;

		if(deactivateOnContactWith != null)
		{
			deactivateOnContactWith.onContact -= this.OnLaserContact;
		}

		base.OnDestroy();
	}

	public override void Deactivate()
	{
		HideBlox();
		base.Deactivate();
	}

	void OnLaserContact(Laser laser, Collider2D col)
	{
		if(col.CompareTag("Blox") &&
			Singletons.noxBlox.blox.controlMode == BloxControlMode.FreeControl)
		{
			Deactivate();
		}
	}

	void OnBloxControlModeChanged(BloxControlMode old, BloxControlMode mode)
	{
		// Mode changes while inactive are ignored, so a copy hidden by Deactivate stays hidden.
		if(!isActive) return;
		if(mode == BloxControlMode.FreeControl)
		{
			ShowBlox();
		}
		else
		{
			HideBlox();
		}

	}

	void ShowBlox()
	{
		if(blox == null)
		{
			blox = Object.Instantiate(bloxVisualPrefab, spawn.position, Quaternion.identity);
		}
		else
		{
			blox.transform.position = spawn.position;
			blox.transform.rotation = Quaternion.identity;
		}
		blox.SetActive(true);

		// Stopping the old tween first keeps two tweens from moving the same copy.
		if(tweenId >= 0) Tween.Stop(tweenId);
		
		tweenId = Tween.StartTween(TweenFunctions.GetFunction(tweenMethod), OnBloxPosTweenTick, spawn.position, target.position, tweenTime, OnBloxPosTweenDone);
	}

	void HideBlox()
	{
		if(blox != null)
		{
			blox.SetActive(false);
		}

		if(tweenId >= 0)
		{
			Tween.Stop(tweenId);
			tweenId = -1;
		}

	}

	void OnBloxPosTweenTick(AbstractTween tween)
	{
		// The tick handler expects the tween started in ShowBlox, which was given Vector3
		// endpoints.
		var posTween = (Vector3Tween)tween;
		if(blox != null)
			blox.transform.position = posTween.value;
	}

	void OnBloxPosTweenDone(AbstractTween tween)
	{
		tweenId = -1;
	}
}
