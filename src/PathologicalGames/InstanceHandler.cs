using UnityEngine;

// To reduce probability of script errors, we're going to filter some names.
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace PathologicalGames
{
	/// <summary>
	/// Both delegates are static and global. Setting one to null brings back the default Unity
	/// behaviour.
	/// </summary>
	public static class InstanceHandler
	{
		public delegate GameObject InstantiateDelegate(GameObject prefab, Vector3 pos, Quaternion rot);
		public delegate void DestroyDelegate(GameObject instance);

		#region API/Extensibility

		///<summary>
		/// Let's you override how PoolManager instantiates prefabs using your own code.
		///</summary>
		/// <remarks>
		/// Use this delegate to override how a PoolManager gets an instance
		/// for a prefab. For instance, you might create a custom MonoBehaviour to
		/// handled instantiating particular kinds of objects and you might get the 
		/// object from there or you could use some other API.  The optional override
		/// is meant to provide maximum flexibility for functionality that extends beyond
		/// what PoolManager was designed for.
		/// </remarks>
		/// <example>
		/// <code>
		/// using PathologicalGames; // ADD THIS
		/// void OnEnable() {
		///   // EX. To Override:
		///   InstanceHandler.InstantiateDelegates = MyInstantiateFunction;
		///   InstanceHandler.DestroyDelegates = MyDestroyFunction;
		/// }
		/// void OnDisable() {
		///   // EX. To Revert Back to the default:
		///   InstanceHandler.InstantiateDelegates = null;
		///   InstanceHandler.DestroyDelegates = null;
		/// }
		/// 
		/// // Now create your custom instantiate function
		/// GameObject MyInstantiateFunction(GameObject prefab, Vector3 pos, Quaternion rot)
		/// {
		///   // Custom instantiation code goes here.
		///   return null; // REMEMBER TO RETURN SOME GameObject
		/// }
		/// 
		/// // And your custom destroy function
		/// void MyDestroyFunction(GameObject instance)
		/// {
		///   // Custom destroy code goes here.
		/// }
		/// </code>
		/// </example>

		public static InstantiateDelegate InstantiateDelegates;


		///<summary>
		/// Let's you override how PoolManager destroys prefabs using your own code.
		///</summary>
		///<see cref="InstantiateDelegates"/>
		public static DestroyDelegate DestroyDelegates;

		#endregion

		#region Internal Functions

		///<summary>
		/// Method for instantiating a prefab. 
		/// </summary>
		internal static GameObject InstantiatePrefab(GameObject prefab, Vector3 pos, Quaternion rot)
		{
			// A set delegate fully replaces Object.Instantiate, and its result is returned
			// unchanged. With several handlers combined, only the last one's return value comes
			// back.
			if (InstantiateDelegates != null)
				return InstantiateDelegates(prefab, pos, rot);

			return Object.Instantiate(prefab, pos, rot) as GameObject;
		}

		///<summary>
		/// Method for destroying an instance. Prefabs aren't destroyed.
		/// </summary>
		internal static void DestroyInstance(GameObject instance)
		{
			// Without a delegate, Object.Destroy removes the object at the end of the current
			// frame, not at once.
			if (DestroyDelegates != null)
				DestroyDelegates(instance);
			else
				Object.Destroy(instance);
		}

		#endregion

	}
}
