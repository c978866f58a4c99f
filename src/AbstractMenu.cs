/*
 * Base for a whole menu screen that the MenuComponents under it report as their owner. It holds
 * the local player id, which is 0 unless Init gets a MenuInitInfo. It listens on that player's raw
 * input poller for switches between controller and keyboard, which subclasses handle through the
 * two virtual hooks, and it fits an optional safe-zone rectangle to the global menu scale.
 */
using System;
using FullSerializer;
using UnityEngine;

[Serializable]
public class MenuInitInfo
{
	public int localPlayerId;
}

public class AbstractMenu : MenuComponent
{
	public AbstractMenu() : this(false)
	{
	}

	public AbstractMenu(bool isOrderDependent) : this(isOrderDependent, false, false)
	{
	}

	public AbstractMenu(bool isOrderDependent, bool doRegisterInput, bool doDetectChildren) : base(isOrderDependent, doRegisterInput, doDetectChildren)
	{
		this.lpid = 0;
	}

	public override int ownerLocalPlayerId
	{
		get
		{
			return this.lpid;
		}
	}

	protected override void Start()
	{
		base.Start();
		this.canvas = base.GetComponent<Canvas>();
		// OnDestroy looks up the poller by the same player id to remove these handlers.
		InputPoller rawInput = Singletons.inputController.GetRawInput(this.ownerLocalPlayerId);
		rawInput.onUseController += this.OnStartUsingController;
		rawInput.onUseKeyboard += this.OnStartUsingKeyboard;
		this.UpdateScale(Singletons.menu.scale);
	}

	public void UpdateScale(float scale)
	{
		if (this.safeZone == null)
		{
			return;
		}
		// Insets the safe zone evenly on every side: scale 0.9 gives 0.05, which anchors it from
		// 5% to 95% of its parent on both axes, and the zeroed offsets let the anchors alone set
		// its size.
		float num = (1f - scale) * 0.5f;
		this.safeZone.anchorMin = new Vector2(num, num);
		this.safeZone.anchorMax = new Vector2(1f - num, 1f - num);
		this.safeZone.offsetMin = Vector2.zero;
		this.safeZone.offsetMax = Vector2.zero;
	}

	public virtual void Init(object info)
	{
		MenuInitInfo menuInitInfo = info as MenuInitInfo;
		if (menuInitInfo != null)
		{
			this.lpid = menuInitInfo.localPlayerId;
		}
	}

	protected override void OnDestroy()
	{
		if (Singletons.inputController != null)
		{
			InputPoller rawInput = Singletons.inputController.GetRawInput(this.ownerLocalPlayerId);
			rawInput.onUseController -= this.OnStartUsingController;
			rawInput.onUseKeyboard -= this.OnStartUsingKeyboard;
		}
		base.OnDestroy();
	}

	protected virtual void OnStartUsingController()
	{
	}

	protected virtual void OnStartUsingKeyboard()
	{
	}

	public EMenu menuType;
	public RectTransform safeZone;
	[HideInInspector]
	public Canvas canvas;
	private int lpid;
}
