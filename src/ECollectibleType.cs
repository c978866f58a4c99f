/// <summary>
/// Separates simple pick-ups (0) from Lore collectibles (1).
/// </summary>
public enum ECollectibleType {
	SimplePickUp,
	Lore
}
