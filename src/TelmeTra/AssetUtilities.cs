using System;
using System.IO;
using UnityEngine;

namespace TelmeTra
{
	/// <summary>
	/// Config assets are named by their project path under a Resources folder
	/// ("Assets/Resources/Config/Levels.asset"), which the game loads through Resources as
	/// "Config/Levels". An asset created here is registered under that name, so later loads find it.
	/// </summary>
	public static class AssetUtilities
	{
		private const string RESOURCES_FOLDER = "Resources/";

		/// <summary>
		/// Loads the asset at the path; when there is none and createIfNull is set, creates an empty
		/// one there. A created asset that is not visible is hidden from the editors' lists.
		/// </summary>
		public static T LoadOrCreateAsset<T>(string path, bool createIfNull = true, bool isVisible = true) where T : ScriptableObject
		{
			string resourcesPath = ToResourcesPath(path);
			T asset = resourcesPath != null ? Resources.Load<T>(resourcesPath) : null;
			if (asset == null && createIfNull)
			{
				asset = CreateAssetAtPath<T>(path);
				if (!isVisible)
				{
					asset.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector;
				}
			}
			return asset;
		}

		/// <summary>
		/// Creates an empty asset named after the file, in the folder.
		/// </summary>
		public static T CreateAsset<T>(string file, string folder) where T : ScriptableObject
		{
			string path = string.IsNullOrEmpty(folder) ? file : folder.TrimEnd('/', '\\') + "/" + file;
			return CreateAssetAtPath<T>(path);
		}

		private static T CreateAssetAtPath<T>(string path) where T : ScriptableObject
		{
			T asset = ScriptableObject.CreateInstance<T>();
			asset.name = Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));

			// Only assets under a Resources folder can be loaded by name.
			string resourcesPath = ToResourcesPath(path);
			if (resourcesPath != null)
			{
				Resources.Register(resourcesPath, asset);
			}
			return asset;
		}

		/// <summary>
		/// "Assets/Resources/Config/Levels.asset" gives "Config/Levels"; a path outside any Resources
		/// folder gives null.
		/// </summary>
		private static string ToResourcesPath(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}

			string normalised = path.Replace('\\', '/');
			int index = normalised.LastIndexOf("/" + RESOURCES_FOLDER, StringComparison.OrdinalIgnoreCase);
			if (index >= 0)
			{
				normalised = normalised.Substring(index + 1 + RESOURCES_FOLDER.Length);
			}
			else if (normalised.StartsWith(RESOURCES_FOLDER, StringComparison.OrdinalIgnoreCase))
			{
				normalised = normalised.Substring(RESOURCES_FOLDER.Length);
			}
			else
			{
				return null;
			}

			int extension = normalised.LastIndexOf('.');
			if (extension > normalised.LastIndexOf('/'))
			{
				normalised = normalised.Substring(0, extension);
			}
			return normalised.Length > 0 ? normalised : null;
		}
	}
}
