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
		anim.SetBool(HASH_PARAM_SHOWN, true);
	}
	
	public void Hide()
	{
		isHiding = true;
		anim.SetBool(HASH_PARAM_SHOWN, false);

		// Each call allocates a fresh timer without cancelling a previous one, and OnDestroy
		// cancels only the last one stored.
		hideTimer = new TimerWrapper();
		// The 0.5 second wait lets the fade-out animation finish before the menu is removed.
		hideTimer.StartAutoTimer(0.5f, OnHideFinished, true, GameUpdate.ETimerType.Time);
	}

	private void OnHideFinished()
	{
		Singletons.menu.HideMenu(this);
	}
}
