using System;

[Serializable]
public struct GlobalCollectibleId {
	/// <summary>
	/// Converts implicitly to and from int; CheckpointTeleporter casts the stored int back to this
	/// type.
	/// </summary>
	public int id;

	/// <summary>
	/// No collectible: ids below zero name none.
	/// </summary>
	public static readonly GlobalCollectibleId NONE = -1;

	public static implicit operator int(GlobalCollectibleId obj) {
		return obj.id;
	}

	public static implicit operator GlobalCollectibleId(int val) {
		return new GlobalCollectibleId() { id = val };
	}
}
