/*
 * Keeps a UI Text's font matched to the current language: at Start and on each I2 localization
 * event, it picks a font key from the chosen EFont and applies it through LocalizationUtils, then
 * unsubscribes when destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

public class VeldeLioFont : MonoBehaviour
{
	public enum EFont
	{
		Text,
		Numbers,
	}

	public EFont font;

	Text text;

    void Start()
    {
		text = GetComponent<Text>();
		LocalizeFont();
		I2.Loc.LocalizationManager.OnLocalizeEvent += LocalizeFont;
    }
	void OnDestroy()
	{
        I2.Loc.LocalizationManager.OnLocalizeEvent -= LocalizeFont;
    }
	void LocalizeFont()
	{
		// This key is used only when font holds a value outside the enum.
		string fontKey = "Font_Default";

		switch (font)
		{
			case EFont.Text:
				fontKey = "Font_UI-Text";
				break;
            case EFont.Numbers:
                fontKey = "Font_UI-Numbers";
                break;
			default:
				break;
		}

		LocalizationUtils.LocalizeFont(ref text, fontKey);
	}
}
