/*
 * Sets LocalizationManager.CurrentLanguage to _Language on click or via ApplyLanguage.
 */
using UnityEngine;

namespace I2.Loc
{
    [AddComponentMenu("I2/Localization/SetLanguage")]
    public class SetLanguage : MonoBehaviour
    {
        public string _Language;
        void OnClick()
        {
            ApplyLanguage();
        }

        public void ApplyLanguage()
        {
            // A name the manager lacks is ignored, so the current language stays unchanged.
            if (LocalizationManager.HasLanguage(_Language))
                LocalizationManager.CurrentLanguage = _Language;
        }
    }
}
