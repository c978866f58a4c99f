/*
 * Declares localization types: a byte-sized translation flag, a request record holding a term, its
 * text and language codes along with results, contracts for parameter lookup and bundle loading,
 * and enums for spreadsheet update mode and term kind.
 */
using System;
using UnityEngine;

namespace I2.Loc
{
	public enum TranslationFlag : byte
	{
		AutoTranslated_Normal = 0x01,
		AutoTranslated_Touch = 0x02,
		/// <summary>
		/// 0xFF has every bit set, including the bits of both values above.
		/// </summary>
		AutoTranslated_All = 0xFF
	}

	public struct TranslationRequest
	{
		public string Term;
		public string Text;
		public string LanguageCode;
		public string[] TargetLanguagesCode;
		public string[] Results;
	}

	/// <summary>
	/// Dynamic Parameters : Allow to give special values for special games without re-compiling
	/// </summary>
	public interface ILocalizationParamsManager
	{
		string GetParameterValue(string Param);
	}

	public interface IResourceManager_Bundles
	{
		T LoadFromBundle<T> (string path) where T:UnityEngine.Object;
	}

	public enum eSpreadsheetUpdateMode
	{
		None,
		Replace,
		Merge,
		AddNewTerms,
	}

	public enum eTermType
	{
		Text,
		Font,
		Texture,
		AudioClip,
		GameObject,
		Sprite,
		Material,
		Object,
	}

}
