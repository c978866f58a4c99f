// Stand-in for I2 Localization's Localize component: translates its term (and secondary term) in the
// current language and applies them to the UI Text (text and font) or Image (sprite) on its GameObject.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
    public class Localize : MonoBehaviour
    {
        /// <summary>Enabled Localize components, refreshed by LocalizationManager.LocalizeAll.</summary>
        internal static readonly List<Localize> s_Live = new List<Localize>();

        /// <summary>The main term: the text of a Text, the sprite's asset name of an Image.</summary>
        public string mTerm = string.Empty;

        /// <summary>The secondary term: the font's asset name of a Text.</summary>
        public string mTermSecondary = string.Empty;

        /// <summary>The language of the last refresh; a refresh in the same language is skipped unless forced.</summary>
        string mLastLocalizedLanguage;

        void OnEnable()
        {
            if (!s_Live.Contains(this))
            {
                s_Live.Add(this);
            }

            OnLocalize();
        }

        void OnDisable()
        {
            s_Live.Remove(this);
        }

        void OnDestroy()
        {
            s_Live.Remove(this);
        }

        /// <summary>
        /// The terms to translate. An empty term is taken from what the target shows now: the Text's
        /// text and font name, or the Image's sprite name.
        /// </summary>
        public virtual void GetFinalTerms(out string PrimaryTerm, out string SecondaryTerm)
        {
            Text text = GetComponent<Text>();
            Image image = text == null ? GetComponent<Image>() : null;

            if (string.IsNullOrEmpty(mTerm))
            {
                if (text != null)
                {
                    mTerm = text.text;
                }
                else if (image != null && image.sprite != null)
                {
                    mTerm = image.sprite.name;
                }
            }

            if (string.IsNullOrEmpty(mTermSecondary) && text != null && text.font != null)
            {
                mTermSecondary = text.font.name;
            }

            PrimaryTerm = mTerm;
            SecondaryTerm = mTermSecondary;
        }

        /// <summary>
        /// Translates the terms and applies them. A term with no translation, or naming no asset that
        /// can be found, leaves the target as it is.
        /// </summary>
        public void OnLocalize(bool Force = false)
        {
            if (!Force && (!enabled || !gameObject.activeInHierarchy))
            {
                return;
            }

            string language = LocalizationManager.CurrentLanguage;
            if (!Force && mLastLocalizedLanguage == language)
            {
                return;
            }
            mLastLocalizedLanguage = language;

            string primaryTerm, secondaryTerm;
            GetFinalTerms(out primaryTerm, out secondaryTerm);

            string primary = string.IsNullOrEmpty(primaryTerm) ? null : LocalizationManager.GetTermTranslation(primaryTerm, LocalizationManager.IsRight2Left);
            string secondary = string.IsNullOrEmpty(secondaryTerm) ? null : LocalizationManager.GetTermTranslation(secondaryTerm, false);

            Text text = GetComponent<Text>();
            if (text != null)
            {
                if (primary != null)
                {
                    text.text = primary;
                }

                Font font = FindTranslatedAsset<Font>(secondary);
                if (font != null)
                {
                    text.font = font;
                }
                return;
            }

            Image image = GetComponent<Image>();
            if (image != null)
            {
                Sprite sprite = FindTranslatedAsset<Sprite>(primary);
                if (sprite != null)
                {
                    image.sprite = sprite;
                }
            }
        }

        /// <summary>An asset named name: the sources' assets first, then Resources through the ResourceManager.</summary>
        static T FindTranslatedAsset<T>(string name) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            T asset = LocalizationManager.FindAsset(name) as T;
            if (asset == null)
            {
                asset = ResourceManager.pInstance.GetAsset<T>(name);
            }

            return asset;
        }
    }
}
