/// <summary>
/// Bit values for juice axes, where each XYZ member is the OR of its three bits, for example
/// ScaleXYZ 7 = 1|2|4.
/// </summary>
public enum JuiceType {
	ScaleX = 1,
	ScaleY = 2,
	ScaleZ = 4,
	ScaleXYZ = 7,
	TranslateX = 8,
	TranslateY = 16,
	TranslateZ = 32,
	TranslateXYZ = 56,
	RotationX = 64,
	RotationY = 128,
	RotationZ = 256,
	RotationXYZ = 448
}
