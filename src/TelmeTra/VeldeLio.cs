/*
 * Converts Rewired map categories and layouts into the game's enums, and changes how the I2
 * Localization component resolves its terms. Each converter first matches the Rewired object's
 * name to an enum name, ignoring case, then tries its numeric id against the enum values, and
 * returns Default on null or no match. VeldeLio normalizes each term through LocalizationUtils and
 * calls the base resolution only for a term that ends up empty.
 */
using UnityEngine;
using I2.Loc;
using UnityEngine.UI;

namespace TelmeTra
{
    public static class RewiredExtensions
    {
        /// <summary>
        /// Enum.GetValues and Enum.GetNames both sort by value, so the value and the name at the
        /// same index belong together.
        /// </summary>
        public static readonly EInputMapCategory[]  s_MapCategories = (EInputMapCategory[])System.Enum.GetValues(typeof(EInputMapCategory));
        public static readonly string[]             s_MapCategoryNames = System.Enum.GetNames(typeof(EInputMapCategory));

        public static readonly EKeyboardInputLayout[]   s_KeyboardLayouts = (EKeyboardInputLayout[])System.Enum.GetValues(typeof(EKeyboardInputLayout));
        public static readonly string[] s_KeyboardLayoutNames = System.Enum.GetNames(typeof(EKeyboardInputLayout));

        public static readonly EJoystickInputLayout[]   s_JoystickLayouts = (EJoystickInputLayout[])System.Enum.GetValues(typeof(EJoystickInputLayout));
        public static readonly string[] s_JoystickLayoutNames = System.Enum.GetNames(typeof(EJoystickInputLayout));

        public static EInputMapCategory ToInputMapCategory(this Rewired.InputMapCategory input)
        {
            if(input != null)
            {
                int minLength = Mathf.Min(s_MapCategories.Length, s_MapCategoryNames.Length);
                for(int i = 0; i < minLength; i++)
                {
                    if (input.name.Equals(RewiredExtensions.s_MapCategoryNames[i], System.StringComparison.OrdinalIgnoreCase))
                        return s_MapCategories[i];
                }
                // The id is tried only after no name matches, so a category whose name matches no
                // enum name but whose id equals an enum value still converts.
                for(int i = 0; i < minLength; i++)
                {
                    if (input.id == (int)s_MapCategories[i])
                        return s_MapCategories[i];
                }
            }
            return EInputMapCategory.Default;
        }

        /// <summary>
        /// Same name-then-id matching as the category converter, for keyboard layouts.
        /// </summary>
        public static EKeyboardInputLayout ToKeyboardInputLayout(this Rewired.InputLayout input)
        {
            if (input != null)
            {
                int minLength = Mathf.Min(s_KeyboardLayouts.Length, s_KeyboardLayoutNames.Length);
                for (int i = 0; i < minLength; i++)
                {
                    if (input.name.Equals(RewiredExtensions.s_KeyboardLayoutNames[i], System.StringComparison.OrdinalIgnoreCase))
                        return s_KeyboardLayouts[i];
                }
                for (int i = 0; i < minLength; i++)
                {
                    if (input.id == (int)s_KeyboardLayouts[i])
                        return s_KeyboardLayouts[i];
                }
            }
            return EKeyboardInputLayout.Default;
        }

        /// <summary>
        /// Same name-then-id matching, for joystick layouts.
        /// </summary>
        public static EJoystickInputLayout ToJoystickInputLayout(this Rewired.InputLayout input)
        {
            if (input != null)
            {
                int minLength = Mathf.Min(s_JoystickLayouts.Length, s_JoystickLayoutNames.Length);
                for (int i = 0; i < minLength; i++)
                {
                    if (input.name.Equals(RewiredExtensions.s_JoystickLayoutNames[i], System.StringComparison.OrdinalIgnoreCase))
                        return s_JoystickLayouts[i];
                }
                for (int i = 0; i < minLength; i++)
                {
                    if (input.id == (int)s_JoystickLayouts[i])
                        return s_JoystickLayouts[i];
                }
            }
            return EJoystickInputLayout.Default;
        }

    }

    public class VeldeLio : Localize
    {
        /// <summary>
        /// Both terms are first normalized in place. When both are valid the base class is skipped.
        /// When only one is valid, the base class supplies the other, and the valid term is saved
        /// and restored around that call. When neither is valid, the base class supplies both.
        /// </summary>
        public override void GetFinalTerms(out string PrimaryTerm, out string SecondaryTerm)
        {
            // RemovePlatformSuffixes and then GetFinalKeyFromGeneric overwrite mTerm itself, so
            // the stored term changes; an empty result counts as no term.
            bool hasValidPrimary = string.IsNullOrEmpty(mTerm) == false;
            if (hasValidPrimary)
            {
                mTerm = LocalizationUtils.GetFinalKeyFromGeneric(LocalizationUtils.RemovePlatformSuffixes(mTerm));
                hasValidPrimary = string.IsNullOrEmpty(mTerm) == false;
            }
            bool hasValidSecondary = string.IsNullOrEmpty(mTermSecondary) == false;
            if (hasValidSecondary)
            {
                mTermSecondary = LocalizationUtils.GetFinalKeyFromGeneric(LocalizationUtils.RemovePlatformSuffixes(mTermSecondary));
                hasValidSecondary = string.IsNullOrEmpty(mTermSecondary) == false;
            }

            if(hasValidPrimary && hasValidSecondary)
            {
                PrimaryTerm = mTerm;
                SecondaryTerm = mTermSecondary;
            }
            else if(hasValidPrimary)
            {
                string ignore;
                var cache = mTerm;
                base.GetFinalTerms(out ignore, out SecondaryTerm);
                mTerm = cache;
                PrimaryTerm = mTerm;
            }
            else if(hasValidSecondary)
            {
                string ignore;
                var cache = mTermSecondary;
                base.GetFinalTerms(out PrimaryTerm, out ignore);
                mTermSecondary = cache;
                SecondaryTerm = mTermSecondary;
            }
            else
            {
                base.GetFinalTerms(out PrimaryTerm, out SecondaryTerm);
            }
        }

        /// <summary>
        /// Public entry that passes the force flag to the base OnLocalize.
        /// </summary>
        public void OnLocalize(bool force = false)
        {
            base.OnLocalize(force);
        }
    }
}
