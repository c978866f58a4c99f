using UnityEngine;

/// <summary>
/// Auto-hides itself when done fading out, since it's invisible.
/// </summary>
public class BossVignette : AbstractMenu
{
	private bool isHiding;
	private Animator anim;
	private TimerWrapper hideTimer;
	
	private int HASH_PARAM_SHOWN = Animator.StringToHash("isShown");
	
	
	
	protected override void Awake()
	{
		base.Awake();

		//Cache components
		anim = GetComponent<Animator>();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		//Cancel hide timer
		if (hideTimer != null)
		{
			hideTimer.SafeCancel();
			hideTimer = null;
		}
	}
	
	public void Show()
	{
		if (hideTimer != null)
		{
			hideTimer.SafeCancel();
			hideTimer = null;
		}
		anim.SetBool(HASH_PARAM_SHOWN, true);
	}
	
	public void Hide()
	{
		isHiding = true;
		anim.SetBool(HASH_PARAM_SHOWN, false);

		// One timer serves every call, so a new call restarts it and Show or OnDestroy cancels it.
		if (hideTimer == null)
			hideTimer = new TimerWrapper();
		// The 0.5 second wait lets the fade-out animation finish before the menu is removed.
		hideTimer.StartAutoTimer(0.5f, OnHideFinished, true, GameUpdate.ETimerType.Time);
	}

	private void OnHideFinished()
	{
		Singletons.menu.HideMenu(this);
	}
}
