/// <summary>
/// Surface types, with Blox first as 0 and Slime last as 8.
/// </summary>
public enum ESurfaceType {
	Blox,
	Grass,
	Rock,
	Wood,
	Metal,
	Water,
	WaterLily,
	CelestialPalace,
	Slime
}
