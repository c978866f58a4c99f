/*
 * Maps each key to a list of values, backed by a Dictionary whose lists are created on first use
 * and kept even after they are emptied. Values stay in insertion order, so an index returned by
 * the add methods stays valid until an earlier value is removed. Predicate lookups scan in
 * dictionary order and return the first match. The getters and enumerators hand out the internal
 * lists themselves, so changes to those lists change the map.
 */
using System.Collections;
using System.Collections.Generic;

public class MultiMap<KeyType, ValueType> : IEnumerable<KeyValuePair<KeyType, List<ValueType>>> {
	
	// ################################################
	// Internals
	// ################################################
	
	private Dictionary<KeyType, List<ValueType>> map;
	
	// ################################################
	// API
	// ################################################
	
	public MultiMap() {
		map = new Dictionary<KeyType, List<ValueType>>();
	}
	public MultiMap(int capacity) {
		map = new Dictionary<KeyType, List<ValueType>>(capacity);
	}
	public MultiMap(IEqualityComparer<KeyType> comparer) {
		map = new Dictionary<KeyType, List<ValueType>>(comparer);
	}
	public MultiMap(int capacity, IEqualityComparer<KeyType> comparer) {
		map = new Dictionary<KeyType, List<ValueType>>(capacity, comparer);
	}
	
	public void AddKey(KeyType key) {
		if(!map.ContainsKey(key)) {
			map.Add(key, new List<ValueType>());
		}
	}
	
	/// <summary>
	/// Returns the new value's index in the key's list: adding to a key that holds two values
	/// returns 2.
	/// </summary>
	public int AddValue(KeyType key, ValueType val) {
		AddKey(key);

		var vals = map[key];
		int index = vals.Count;
		vals.Add(val);
		return index;
	}
	/// <summary>
	/// Duplicates are judged by the list's default equality. A duplicate returns -1 and leaves the
	/// list unchanged.
	/// </summary>
	public int AddValueIfUnique(KeyType key, ValueType val) {
		AddKey(key);

		var vals = map[key];
		if (vals.Contains (val)) {
			return -1;
		} else {
			int index = vals.Count;
			vals.Add(val);
			return index;
		}
	}
	/// <summary>
	/// Stores the caller's list itself, replacing any existing list, so later edits to that list
	/// show up here.
	/// </summary>
	public void SetValue(KeyType key, List<ValueType> values) {
		map [key] = values;
	}
	
	public void RemoveKey(KeyType key) {
		map.Remove(key);
	}
	
	/// <summary>
	/// Only the first equal value is removed, and a missing key is ignored.
	/// </summary>
	public void RemoveValue(KeyType key, ValueType val) {
		if(map.ContainsKey(key)) {
			map[key].Remove(val);
		}
	}
	public void RemoveValueAt(KeyType key, int index) {
		if(map.ContainsKey(key) && index >= 0 && index < map[key].Count) {
			map[key].RemoveAt(index);
		}
	}

	/// <summary>
	/// Removing at i and then decrementing i keeps the scan from skipping the shifted item. In [a,
	/// b, c], removing b at 1 sets i to 0, the loop raises it to 1, and c is checked next. Keys
	/// left empty stay in the map.
	/// </summary>
	public int RemoveAll(System.Func<KeyType, ValueType, bool> predicate) {
		if (predicate == null) return 0;
		int count = 0;
		foreach (var kvp in map) {
			for(int i = 0; i < kvp.Value.Count; ++i){
				if (predicate (kvp.Key, kvp.Value[i])) {
					++count;
					kvp.Value.RemoveAt (i--);
				}
			}
		}
		return count;
	} 
	
	public void Clear() {
		map.Clear();
	}
	
	/// <summary>
	/// Keeps the key with an empty list, unlike RemoveKey.
	/// </summary>
	public void ClearKey(KeyType key) {
		if(map.ContainsKey(key)) {
			map[key].Clear();
		}
	}

	public bool ContainsKey(KeyType key) {
		return map.ContainsKey(key);
	}

	public bool ContainsKey (System.Func<KeyType, bool> predicate, out List<ValueType> values) {
		if(predicate != null){
			foreach (var kvp in map) {
				if(predicate(kvp.Key)){
					values = kvp.Value;
					return true;;
				}
			}
		}
		values = null;
		return false;
	}

	public bool ContainsValue(KeyType key, ValueType val) {
		return map.ContainsKey(key) && map[key].Contains(val);
	}
	
	public bool ContainsValue (KeyType key, System.Func<ValueType, bool> predicate) {
		return (FindValue (key, predicate) >= 0);
	}

	/// <summary>
	/// key is written only on a match, so it keeps its earlier value when this returns false.
	/// </summary>
	public bool ContainsValue (ValueType val, ref KeyType key) {
		foreach(var kvp in map) {
			if(kvp.Value.Contains(val)){
				key = kvp.Key;
				return true;
			}
		}
		return false;
	}

	public bool ContainsValue (System.Func<ValueType, bool> predicate, ref KeyType key) {
		return (FindValue (predicate, ref key) >= 0);
	}
	
	/// <summary>
	/// When nothing matches, values is null and key is left untouched.
	/// </summary>
	public bool FindKey (System.Func<KeyType, bool> predicate, ref KeyType key, out List<ValueType> values) {
		if (predicate != null) {
			foreach (var kvp in map) {
				if (predicate(kvp.Key)) {
					key = kvp.Key;
					values = kvp.Value;
					return true;
				}
			}
		}
		values = null;
		return false;
	}

	public int FindValue (KeyType key, System.Func<ValueType, bool> predicate) {
		if (predicate != null && map.ContainsKey (key)) {
			var values = map [key];
			for(int i = 0; i < values.Count; ++i) {
				if(predicate(values[i])){
					return i;
				}
			}
		}
		return -1;
	}

	/// <summary>
	/// Returns the index within the matched key's list, not a position across the whole map, and
	/// writes that key.
	/// </summary>
	public int FindValue (System.Func<ValueType, bool> predicate, ref KeyType key) {
		if (predicate != null) {
			foreach (var kvp in map) {
				for (int i = 0; i < kvp.Value.Count; ++i) {
					if (predicate (kvp.Value [i])) {
						key = kvp.Key;
						return i;
					}
				}
			}
		}
		return -1;
	}
	
	/// <summary>
	/// For a missing key the empty list is new and isn't stored, so adding to it doesn't change the
	/// map.
	/// </summary>
	public List<ValueType> GetValuesSafe(KeyType key) {
		if(map.ContainsKey(key)){
			return map[key];
		} else {
			return new List<ValueType>(0);
		}
	}
	public List<ValueType> GetValues(KeyType key) {
		if(map.ContainsKey(key)){
			return map[key];	
		} else {
			return null;
		}
	}
	/// <summary>
	/// Throws KeyNotFoundException when the key is absent, as the Dictionary indexer does.
	/// </summary>
	public List<ValueType> GetValuesUnchecked(KeyType key) {
		return map[key];
	}
	
	// ################################################
	// Misc
	// ################################################
	
	public override bool Equals(object obj) {
		// The comparison uses the internal Dictionary's Equals, which Dictionary inherits from
		// object. It is therefore true only for the very same dictionary instance.
		MultiMap<KeyType, ValueType> m = obj as MultiMap<KeyType, ValueType>;
		if (m != null) {
			return map.Equals(m.map);
		}
		
		Dictionary<KeyType, List<ValueType>> dict = obj as Dictionary<KeyType, List<ValueType>>;
		if (dict != null) {
			return map.Equals(dict);
		}
		
		return false;
	}
	
	public override int GetHashCode() {
		return map.GetHashCode();
	}
	
	public override string ToString() {
		return map.ToString();
	}

	IEnumerator IEnumerable.GetEnumerator() {
		return map.GetEnumerator();
	}
	public IEnumerator<KeyValuePair<KeyType, List<ValueType>>> GetEnumerator() {
		return map.GetEnumerator();
	}

	public List<KeyType> GenerateKeysList(){
		var list = new List<KeyType>(map.Count);
		foreach(var kvp in map){
			list.Add(kvp.Key);
		}
		return list;
	}

	/// <summary>
	/// The outer list is new, but it holds the map's own value lists.
	/// </summary>
	public List<List<ValueType>> GenerateValuesList(){
		var list = new List<List<ValueType>>(map.Count);
		foreach(var kvp in map){
			list.Add(kvp.Value);
		}
		return list;
	}

	public void GenerateKeysValuesLists(out List<KeyType> keys, out List<List<ValueType>> values){
		keys = new List<KeyType>(map.Count);
		values = new List<List<ValueType>>(map.Count);
		foreach(var kvp in map){
			keys.Add(kvp.Key);
			values.Add(kvp.Value);
		}
	}
}
