/*
 * Declares input layout enums, a leaderboard filter, a struct bundling an input mode with
 * per-device layouts and map categories, and the achievement enum, whose members carry explicit
 * numbers.
 */
using System;
using UnityEngine;
using Rewired;
using I2.Loc;
using UObject = UnityEngine.Object;

namespace TelmeTra
{
	public enum EJoystickInputLayout
	{
		Default,
		InvertedButtons
	}

	public enum EKeyboardInputLayout
	{
		Default,
		Azerty
	}

	public enum ELeaderboardFilter
	{
		Global,
		Friends,
		Self
	}

	/// <summary>
	/// Holds one layout and one map category for each device kind, joystick and keyboard, alongside
	/// the shared mode.
	/// </summary>
	public struct InputLayoutData
	{
		public EInputMode mode;

		public EJoystickInputLayout joystickLayout;
		public EKeyboardInputLayout keyboardLayout;

		public EInputMapCategory joystickMapCategory;
		public EInputMapCategory keyboardMapCategory;
	}

	public enum EAchievement
	{
		/// <summary>
		/// Zero is also the default of any unset EAchievement value, so an unset value reads as no
		/// achievement.
		/// </summary>
		None = 0,

		// zone achievements
		WelcomeToNumbra = 01,
		LunarPlains = 02,
		MarshlandsOfSorrow = 03,
		ViperasForest = 04,
		UnknownDepths = 05,

		// new mode achievements
		MasterOfNumbra = 06,
		ImmortalGod = 07,

		// levelspecific achievements
		AMysteriousTool = 08,
		BulliedNoMore = 09,
		IAmTheBully = 10,
		ACautiousApproach = 11,
		Dizzy = 12,
		ProtectMe = 13,
		TrustMeImAnEngineer = 14,
		MyKindOfGardening = 15,
		TheShadowTrickster = 16,
		/// <summary>
		/// Numbered 33, the highest value, though it is listed in the level-specific group, so
		/// declaration order differs from numeric order.
		/// </summary>
		AncientTribes = 33,

		// speedrun achievements
		ASpeedrunnerIsBorn = 17,
		AmateurSpeedrunner = 18,
		HardcoreSpeedrunner = 19,
		ExpertSpeedrunner = 20,
		MarathonSpeedrunner = 21,

		// collection achievements
		WhoNeedsABoat = 22,
		WaspRepellent = 23,
		/// <summary>
		/// 28 and 29 come after the bonus group's 24 to 27 numerically.
		/// </summary>
		ARescuedVillager = 28,
		Liberator = 29,

		// bonus achievements
		FiveTrialsInOne = 24,
		HiddenInTheShadows = 25,
		ADistantMemory = 26,
		CoolStoryBro = 27,

		// fun achievements
		StryxsNest = 30,
		MyKindOfWitch = 31,
		AMusicalTreasure = 32,
	}
}
