using System;

[Serializable]
public struct KamloopCollectibleId {
	/// <summary>
	/// Converts implicitly to and from int, so ids are compared and stored as plain ints.
	/// </summary>
	public int id;

	/// <summary>
	/// No collectible: ids below zero name none.
	/// </summary>
	public static readonly KamloopCollectibleId NONE = -1;

	public static implicit operator int (KamloopCollectibleId obj) {
		return obj.id;
	}

	public static implicit operator KamloopCollectibleId(int val) {
		return new KamloopCollectibleId() { id = val };
	}
}
