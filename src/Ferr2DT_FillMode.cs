/// <summary>
/// Fill modes numbered 0 (Closed) to 5 (FillOnlySkirt).
/// </summary>
public enum Ferr2DT_FillMode
{
	Closed,
	Skirt,
	None,
	InvertedClosed,
	FillOnlyClosed,
	FillOnlySkirt
}
