/*
 * Shows a localized act title in a menu that closes itself after a delay. Init sets the label from
 * an Info argument, or from a default Info when the argument is not one. Start arms a timer that
 * calls Close after displayTime seconds, and Close asks the menu singleton to hide this menu.
 */
using UnityEngine;

public class ActWelcomeMenu : AbstractMenu
{
	public UnityEngine.UI.Text actName;

	TimerWrapper hideTimer;

	public float displayTime = 3.0f;

	protected override void Awake()
	{
		base.Awake();

		hideTimer = new TimerWrapper();
	}

	public override void Init(object info)
	{
		base.Init(info);

		var msgInfo = info as Info;
		if(msgInfo == null) msgInfo = new Info();

		// An empty message or font key blanks the label instead of localizing it, and a default
		// Info has an empty message key, so a null or mismatched argument clears the text.
		if(string.IsNullOrEmpty(msgInfo.messageLocKey) || string.IsNullOrEmpty(msgInfo.fontLocKey))
		{
			actName.text = string.Empty;
		}
		else
		{
			LocalizationUtils.LocalizeText(ref actName, msgInfo.messageLocKey, msgInfo.fontLocKey);
		}

	}

	protected override void Start()
	{
		base.Start();

		hideTimer.StartAutoTimer(displayTime, this.Close, true, GameUpdate.ETimerType.Time);
	}

	void Close()
	{
		Singletons.menu.HideMenu(this);
	}

	public class Info : MenuInitInfo
	{
		public string messageLocKey = string.Empty;
		public string fontLocKey = "Font_Act";
	}
}
