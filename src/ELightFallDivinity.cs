/// <summary>
/// Five divinities, with Nox first as 0 and Orlog last as 4.
/// </summary>
public enum ELightFallDivinity {
	Nox,
	Luxanna,
	Firas,
	Shen,
	Orlog
}
