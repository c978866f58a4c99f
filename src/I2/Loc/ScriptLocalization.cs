/*
 * Static shortcuts to LocalizationManager.GetTermTranslation; shorter overloads default FixForRTL
 * to LocalizationManager.IsRight2Left and maxLineLengthForRTL to 0.
 */
using UnityEngine;

namespace I2.Loc
{
	public static class ScriptLocalization
	{
		static public string Get(string Term)
		{
			return Get(Term, LocalizationManager.IsRight2Left);
		}

		static public string Get(string Term, bool FixForRTL)
		{
			return Get( Term, FixForRTL, 0);
		}

		static public string Get (string Term, bool FixForRTL, int maxLineLengthForRTL)
		{
			return LocalizationManager.GetTermTranslation (Term, FixForRTL, maxLineLengthForRTL);
		}
	}
}
