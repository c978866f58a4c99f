/// <summary>
/// Skin choices: None (0), NoxAndBlox (1) and PetFollower (2).
/// </summary>
public enum ELightFallSkin {
	None,
	NoxAndBlox,
	PetFollower
}
