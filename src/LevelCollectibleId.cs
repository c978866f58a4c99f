/*
 * Wraps an int id with implicit conversions both ways, so ints and ids can be used
 * interchangeably.
 */
using System;

[Serializable]
public struct LevelCollectibleId {
	public int id;

	public static implicit operator int (LevelCollectibleId obj) {
		return obj.id;
	}

	public static implicit operator LevelCollectibleId(int val) {
		return new LevelCollectibleId() { id = val };
	}
}
