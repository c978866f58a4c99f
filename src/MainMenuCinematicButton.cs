/*
 * A cinematic entry that carries the level it plays, shows that level's localized name, and can be
 * locked so that later attempts to re-enable it are ignored.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuCinematicButton : MenuButton
{
	#region Public Member Variables

	public ELevel cinematicLevel;

	#endregion


	#region Private Member Variables

	private bool isLocked;

	#endregion


	#region Public Methods

	public MainMenuCinematicButton() : base(false, false, false) { }

	protected override void Start()
	{
		base.Start();
		Text text = GetComponentInChildren<Text>();
		if (text == null)
		{
			return;
		}
		LocalizationUtils.LocalizeFont(ref text, LightFallLocalization.LocalizeLevel(cinematicLevel), "Font_UI-Text");
	}

	public void Lock()
	{
		Disable();
		isLocked = true;
	}


	#endregion


	#region Public Properties

	public override bool isEnabled
	{
		get
		{
			return base.isEnabled;
		}
		protected set
		{
			// Once locked, every later write to isEnabled is ignored.
			if (isLocked)
			{
				return;
			}

			base.isEnabled = value;
		}
	}

	#endregion
}
