// Stand-in for UnityEngine.Resources: answers first with what the start registered under a path (its prefabs), else
// fills a new object of the asked type from the data file Resources/<path>.json (see JsonFiller), else null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class Resources
    {
        private static readonly Dictionary<string, Object> s_Registered = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Object> s_Loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // The start registers the assets that the code loads by path. A GameObject becomes a prefab: out of the scene,
        // getting no messages; Load hands it out and Instantiate copies it.
        public static void Register(string path, Object asset)
        {
            if (asset == null)
            {
                s_Registered.Remove(Normalise(path));
                return;
            }
            GameObject go = asset as GameObject;
            if (go == null && asset is Component component)
            {
                go = component.gameObject;
            }
            if (go != null && !go.m_IsAsset)
            {
                Engine.MakeAsset(go.transform.root.gameObject);
            }
            s_Registered[Normalise(path)] = asset;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (path == null)
            {
                return null;
            }
            string key = Normalise(path);
            Object found;
            if (s_Registered.TryGetValue(key, out found) && found != null)
            {
                return AsType(found, systemTypeInstance);
            }
            if (s_Loaded.TryGetValue(key, out found) && found != null)
            {
                Object typed = AsType(found, systemTypeInstance);
                if (typed != null)
                {
                    return typed;
                }
            }
            Object loaded = LoadDataFile(key, systemTypeInstance);
            if (loaded != null)
            {
                s_Loaded[key] = loaded;
            }
            return loaded;
        }

        // The asset is found at once; the request reports done at the end of the frame.
        public static ResourceRequest LoadAsync(string path)
        {
            ResourceRequest request = new ResourceRequest();
            request.m_Asset = Load(path, typeof(Object));
            request.Begin();
            return request;
        }

        /// <summary>
        /// Frees nothing and leaves the cache of assets read from data files in place, unlike
        /// Unity, which unloads assets that nothing references any more; here the returned
        /// operation is only started.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            AsyncOperation operation = new AsyncOperation();
            operation.Begin();
            return operation;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object obj in Engine.EnumerateLiveObjects(typeof(T), true))
            {
                result.Add((T)obj);
            }
            return result.ToArray();
        }

        internal static void ResetRegistry()
        {
            s_Registered.Clear();
            s_Loaded.Clear();
        }

        private static string Normalise(string path)
        {
            return (path ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        }

        // A registered GameObject answers a component type with its component, as a prefab does in Unity.
        private static Object AsType(Object asset, Type type)
        {
            if (type.IsInstanceOfType(asset))
            {
                return asset;
            }
            GameObject go = asset as GameObject;
            if (go != null && typeof(Component).IsAssignableFrom(type))
            {
                return go.GetComponent(type);
            }
            Component component = asset as Component;
            if (component != null && type == typeof(GameObject))
            {
                return component.gameObject;
            }
            return null;
        }

        private static Object LoadDataFile(string key, Type type)
        {
            string file = FindDataFile(key + ".json");
            if (file == null)
            {
                return null;
            }
            try
            {
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                }))
                {
                    string name = key.Substring(key.LastIndexOf('/') + 1);
                    return JsonFiller.CreateAsset(document.RootElement, type, name);
                }
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is FormatException || e is InvalidOperationException)
            {
                Debug.LogError("Resources: cannot read '" + file + "': " + e.Message);
                return null;
            }
        }

        // Looks in <output folder>/Resources then ./Resources, matching names without regard to case as Unity does.
        private static string FindDataFile(string relative)
        {
            foreach (string root in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                string folder = Path.Combine(root, "Resources");
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                string current = folder;
                string[] parts = relative.Split('/');
                for (int i = 0; i < parts.Length && current != null; i++)
                {
                    string exact = Path.Combine(current, parts[i]);
                    bool last = i == parts.Length - 1;
                    if (last ? File.Exists(exact) : Directory.Exists(exact))
                    {
                        current = exact;
                        continue;
                    }
                    string match = null;
                    IEnumerable<string> entries = last ? Directory.EnumerateFiles(current) : Directory.EnumerateDirectories(current);
                    foreach (string entry in entries)
                    {
                        if (string.Equals(Path.GetFileName(entry), parts[i], StringComparison.OrdinalIgnoreCase))
                        {
                            match = entry;
                            break;
                        }
                    }
                    current = match;
                }
                if (current != null)
                {
                    return current;
                }
            }
            return null;
        }
    }
}
