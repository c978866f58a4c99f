using UnityEngine;
using I2.Loc;

/// <summary>
/// Copies a language-specific layout onto this RectTransform, because the Chinese sprite has a
/// different size from the default one.
/// </summary>
public class VeldeLioTransform : MonoBehaviour
{
    public RectTransform defaultTransform;
    public RectTransform chineseTransform;
    RectTransform rectT;

    void Start()
    {
        // Must be a RectTransform (a UI object). Otherwise the cast gives null and CopyValues gets
        // no target.
        rectT = transform as RectTransform;

        // make sure we are set up for the current chosen language
        Localize();

        // register our delegate so we know when the user changes languages
        LocalizationManager.OnLocalizeEvent += Localize;
    }

    /// <summary>
    /// Unsubscribe from the static event so a destroyed object is not called on the next language
    /// change.
    /// </summary>
    void OnDestroy()
    {
        LocalizationManager.OnLocalizeEvent -= Localize;
    }

    void Localize()
    {
        // Uses the same "zh"-only rule as VeldeLioImageData, so the layout and the sprite change
        // together.
        switch (LocalizationManager.CurrentLanguageCode)
        {
            case "zh":
                // set the position/scale as chinese sprite has different size to other language one.
                chineseTransform.CopyValues(rectT);
                break;
            default:
                // set the position/scale as english sprite size.
                defaultTransform.CopyValues(rectT);
                break;
        }
    }
}
