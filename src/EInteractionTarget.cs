/// <summary>
/// Interaction targets are prefixed by category and numbered implicitly: None is 0 and
/// Environment_Bush is 29, so inserting a member shifts every later value.
/// </summary>
public enum EInteractionTarget {
	None,
	Core_Nox,
	Core_Blox,
	Enemy_Bat,
	Enemy_Wasp,
	Enemy_Slime,
	Enemy_Shooter,
	Enemy_MictlanHead,
	Enemy_Rhino,
	Enemy_Drone,
	Enemy_Worms,
	Enemy_FinalBoss,
	Projectile_SlimeBullet,
	Projectile_CrystalBullet,
	Destructible_BlueCrystal,
	Destructible_AnimusCrystal,
	Destructible_WaspNest,
	Destructible_MictlanCrystal,
	Environment_FogOfWar,
	Environment_NoBloxZone,
	Puzzle_CogDoor,
	Collectible_Kamloop,
	Collectible_Orb,
	Special_Boat,
	Special_SylveonGem,
	/// <summary>
	/// Entries from here on are appended at the end rather than placed with their category.
	/// </summary>
	Enemy_Tears,
	Special_GenericSnappable,
	Projectile_Stalactite,
	Enemy_MiniTractorBug,
	Environment_Bush,
}
