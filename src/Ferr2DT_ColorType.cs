/// <summary>
/// Terrain colour modes, numbered 0 (SolidColor) to 3 (PreserveVertColor).
/// </summary>
public enum Ferr2DT_ColorType
{
	SolidColor,
	Gradient,
	DistanceGradient,
	PreserveVertColor
}
