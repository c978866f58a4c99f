using MarkLight;
using UnityEngine;
using UnityEngine.Rendering;

public class CelestialPalaceWarper : InteractibleToggle
{
	#region Fields

	public Transform pointInNumbra;
	public AnimateOnActivation numbraWarperAnim;
	public Transform pointInCelestialPalace;
	public AnimateOnActivation celestialPalaceWarperAnim;
	public Fireflies firefliesToDeactivate;
	public bool doResetOnDeath = false;
	public GameObject[] hotfixDeactivateObjects3_3 = new GameObject[0];

	private bool isGoingBack = false;
	private bool isBlockingControls;

	/// <summary>
	/// Cache the fading screen instance here so that we can close it
	/// if death occurs while the transition is active.
	/// </summary>
	private AbstractMenu fadingScreen;

	#endregion

	#region Methods

	protected virtual void Awake()
	{
		isBlockingControls = false;
	}

	protected override void Start()
	{
		base.Start();
		// Speed runs disable the warper entirely.
		if (Singletons.gameMode.isSpeedRun)
		{
			gameObject.SetActive(false);
		}
		// On this level at checkpoint 5 the toggle starts as already on, so the next activation
		// warps back to Numbra.
		if (Singletons.levelManager.currentLevel == ELevel.A3L03_The_Viperas_Forest
			&& Singletons.noxState.GetActiveCheckpoint().id == 5)
		{
			isInteracting = true;

			if (hotfixDeactivateObjects3_3 != null)
			{
				for (int i = 0; i < hotfixDeactivateObjects3_3.Length; ++i)
				{
					if (hotfixDeactivateObjects3_3[i] != null)
					{
						hotfixDeactivateObjects3_3[i].SetActive(false);
					}
				}
			}
		}
		Singletons.noxState.onDeathTeleport += OnPlayerDeath;
	}

	private void OnDestroy()
	{
		// If we died during fading / animation, de-block controls.
		if (isBlockingControls) {
			isBlockingControls = false;
			Singletons.noxController.RestoreControl(PreventNoxControlSource.Teleport, false);
		}

		// If we die during this, make sure we close the fading screen.
		if (Singletons.menu != null && fadingScreen != null)
		{
			Singletons.menu.HideMenu(fadingScreen);
		}

		// If we die during the warper animations, make sure we stop listening to when the anims end.
		if (numbraWarperAnim != null)
		{
			numbraWarperAnim.onAnimationDone -= OnPortalAnimDone;
		}
		if (celestialPalaceWarperAnim != null)
		{
			celestialPalaceWarperAnim.onAnimationDone -= OnPortalAnimDone;
		}

		if (Singletons.noxState != null)
		{
			Singletons.noxState.onDeathTeleport -= OnPlayerDeath;
		}

		FadingScreen.onFinishFading -= OnFadeDone;
	}

	private void OnPlayerDeath()
	{
		// Cancel the transition if we're currently transitionning, and
		// restore controls to the player, since the warp-controls blocking
		// remains after death.
		if (isBlockingControls) {
			isBlockingControls = false;
			Singletons.noxController.RestoreControl(PreventNoxControlSource.Teleport, false);
		}
		if (doResetOnDeath)
		{
			DoReset();
		}
	}

	public override void Activate()
	{
		base.Activate();
		// isInteracting was already flipped by base.Activate, so false now means the player is
		// returning to Numbra.
		isGoingBack = !isInteracting;
		Warp();
	}

	/// <summary>
	/// Warps the player between Numbra and the Celestial Palace behind a
	/// fading screen, blocking controls during the transition.
	/// </summary>
	private void Warp()
	{
		// If we're not dead, we are forced to transition, block controls.
		if (Singletons.noxState.isDead) {
			return;
		}

		// Blocking only once keeps a single PreventControl paired with each RestoreControl.
		if (!isBlockingControls) 
		{
			isBlockingControls = true;
			Singletons.noxController.PreventControl(PreventNoxControlSource.Teleport);
		}

		Singletons.audio.PlaySound("Portal_Teleport");

		// An earlier fading screen still open is hidden before a new one is shown.
		if (fadingScreen != null){
			Singletons.menu.HideMenu(fadingScreen);
		}
		FadingScreen.onFinishFading += OnFadeDone;
		FadingScreen.FadingParams param = new FadingScreen.FadingParams(false, 0.33f, true, "Grow");
		fadingScreen = Singletons.menu.ShowMenu(EMenu.FadingScreen, param);

		// In case the fading screen is null (error), force the event now.
		if (fadingScreen == null)
		{
			FadingScreen.onFinishFading -= OnFadeDone;
			OnFadeDone(null);
		}
	}

	private void OnFadeDone(FadingScreen screen)
	{
		// One-shot handler; removing it first keeps a later fade by another caller from warping
		// again.
		FadingScreen.onFinishFading -= OnFadeDone;

		// If we died while fading out, cancel the transition.
		if (Singletons.noxState.isDead)
		{
			// Dying mid-fade hides the screen and runs the end step, which gives controls back
			// without teleporting.
			Singletons.menu.HideMenu(fadingScreen);
			OnPortalAnimDone();
			return;
		}

		Vector3 targetPoint;
		bool hasAnim;

		// Teleport the character to the correct point.
		if (isGoingBack)
		{
			targetPoint = pointInNumbra.position;
			hasAnim = numbraWarperAnim != null;
			if (hasAnim)
			{
				numbraWarperAnim.onAnimationDone += OnPortalAnimDone;
				numbraWarperAnim.Activate();
			}
		}
		else
		{
			if (firefliesToDeactivate != null)
			{
				// Cannot destroy as we open the Journal and close it afterwards,
				// which would cause havoc because of the Destroy called inside OnDestroy.
				firefliesToDeactivate.target = null;
				firefliesToDeactivate.gameObject.SetActive(false);
			}
			targetPoint = pointInCelestialPalace.position;
			hasAnim = celestialPalaceWarperAnim != null;
			if (hasAnim)
			{
				celestialPalaceWarperAnim.onAnimationDone += OnPortalAnimDone;
				celestialPalaceWarperAnim.Activate();
			}
		}
		// The player is hidden through the portal animation and shown again in OnPortalAnimDone.
		Singletons.noxAnim.Hide();
		Singletons.noxController.TeleportTo(targetPoint.ToVector2());
		Singletons.camera2d.TeleportTo(Singletons.noxController.transform.position);
		
		// We can hide the fading screen menu even if we are already set to inactive.
		Singletons.menu.HideMenu(fadingScreen);

		// If there is not animation, we directly call the end of the teleport anim.
		if (!hasAnim)
		{
			// Without an animation, controls return and the player is shown right after the
			// teleport.
			OnPortalAnimDone();
		}
	}

	/// <summary>
	/// Called when the portal animation is complete.
	/// </summary>
	private void OnPortalAnimDone()
	{
		// Stop listening to this event.
		if (numbraWarperAnim != null)
		{
			numbraWarperAnim.onAnimationDone -= OnPortalAnimDone;
		}
		if (celestialPalaceWarperAnim != null)
		{
			celestialPalaceWarperAnim.onAnimationDone -= OnPortalAnimDone;
		}

		// After death, controls are restored but the player is not shown again.
		if (Singletons.noxState.isDead) {
			if(isBlockingControls){
				isBlockingControls = false;
				Singletons.noxController.RestoreControl(PreventNoxControlSource.Teleport, false);
			}
			return;
		}
		if(isBlockingControls){
			isBlockingControls = false;
			Singletons.noxController.RestoreControl(PreventNoxControlSource.Teleport, false);
		}
		Singletons.noxAnim.Show();
	}

	#endregion
}
