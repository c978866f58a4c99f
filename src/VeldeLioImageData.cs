/*
 * Holds two sprites and returns the Chinese one only when I2's current language code is exactly
 * "zh"; any other code, including a regional form like "zh-TW", gets the default.
 */
using UnityEngine;

public class VeldeLioImageData : ScriptableObject
{
    public Sprite defaultImage;  // need english font to test the size
    public Sprite chineseImage;

    public Sprite GetCurrentLangImage()
    {
        Sprite langImage = null;
        switch (I2.Loc.LocalizationManager.CurrentLanguageCode)
        {
            case "zh":
                langImage = chineseImage;
                break;
            default:
                langImage = defaultImage;
                break;
        }

        return langImage;
    }
}
