// Stand-in for UnityEngine.SceneManagement: scene loads run at the end of the frame; a single-mode load destroys
// every object not kept with DontDestroyOnLoad, then asks Engine.SceneBuilder (set by the start) for the scene's objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    /// <summary>
    /// Unlike Unity's Scene, this one has no buildIndex, path, rootCount or GetRootGameObjects; a
    /// scene is known only by its handle, name and loaded state.
    /// </summary>
    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public string name
        {
            get
            {
                SceneManager.SceneData data = SceneManager.Find(m_Handle);
                return data != null ? data.Name : null;
            }
        }

        public bool isLoaded
        {
            get
            {
                SceneManager.SceneData data = SceneManager.Find(m_Handle);
                return data != null && data.Loaded;
            }
        }

        public bool IsValid()
        {
            return SceneManager.Find(m_Handle) != null;
        }

        public bool Equals(Scene other)
        {
            return m_Handle == other.m_Handle;
        }

        public override bool Equals(object obj)
        {
            return obj is Scene other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_Handle;
        }

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.m_Handle == rhs.m_Handle;
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return lhs.m_Handle != rhs.m_Handle;
        }
    }

    public class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public bool Loaded;
        }

        private sealed class SceneLoadOperation : AsyncOperation
        {
            public string SceneName;
            public LoadSceneMode Mode;

            // Loading takes a frame (progress stops at 0.9 while activation is not allowed), then the scene is built.
            internal override void Advance()
            {
                if (m_StartFrame >= Time.frameCount && m_Progress < 0.9f)
                {
                    m_Progress = 0.9f;
                    return;
                }
                m_Progress = 0.9f;
                if (allowSceneActivation)
                {
                    Load(SceneName, Mode);
                    Complete();
                }
            }
        }

        private const int DontDestroyOnLoadHandle = 1;
        private static readonly List<SceneData> s_Scenes = new List<SceneData>();
        private static readonly List<KeyValuePair<string, LoadSceneMode>> s_PendingLoads = new List<KeyValuePair<string, LoadSceneMode>>();
        private static int s_NextHandle;
        private static SceneData s_Active;
        private static SceneData s_Building;

        static SceneManager()
        {
            ResetScenes();
        }

        internal static int CurrentSceneHandleForNewObjects
        {
            get { return s_Building != null ? s_Building.Handle : s_Active.Handle; }
        }

        internal static Scene DontDestroyOnLoadScene
        {
            get { return new Scene(DontDestroyOnLoadHandle); }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(s_Active.Handle);
        }

        // Like Unity, the load happens at the end of the current frame, not at once.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            s_PendingLoads.Add(new KeyValuePair<string, LoadSceneMode>(sceneName, mode));
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            SceneLoadOperation operation = new SceneLoadOperation { SceneName = sceneName, Mode = mode };
            operation.Begin();
            return operation;
        }

        internal static SceneData Find(int handle)
        {
            foreach (SceneData data in s_Scenes)
            {
                if (data.Handle == handle)
                {
                    return data;
                }
            }
            return null;
        }

        internal static void ProcessPendingLoads()
        {
            while (s_PendingLoads.Count > 0)
            {
                KeyValuePair<string, LoadSceneMode> load = s_PendingLoads[0];
                s_PendingLoads.RemoveAt(0);
                Load(load.Key, load.Value);
            }
            AsyncOperation.ProcessPending();
        }

        /// <summary>
        /// Any name is accepted and gets a new scene filled by SceneBuilder, whereas Unity logs an
        /// error and loads nothing for a scene not added to the build settings. None of Unity's
        /// sceneLoaded, sceneUnloaded or activeSceneChanged events exist here, so code waiting on
        /// them is never called.
        /// </summary>
        private static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                Engine.DestroySceneObjects(go => go.m_DontDestroyOnLoad);
                s_Scenes.RemoveAll(s => s.Handle != DontDestroyOnLoadHandle);
            }
            SceneData scene = new SceneData { Handle = ++s_NextHandle, Name = sceneName, Loaded = true };
            s_Scenes.Add(scene);
            if (mode == LoadSceneMode.Single)
            {
                s_Active = scene;
            }

            if (Engine.SceneBuilder == null)
            {
                Debug.LogWarning("No scene builder is set: scene '" + sceneName + "' is loaded empty.");
                return;
            }
            SceneData saved = s_Building;
            s_Building = scene;
            try
            {
                Engine.SceneBuilder(sceneName);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                s_Building = saved;
            }
        }

        internal static void ResetScenes()
        {
            s_Scenes.Clear();
            s_PendingLoads.Clear();
            AsyncOperation.ResetPending();
            s_Scenes.Add(new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", Loaded = true });
            s_NextHandle = DontDestroyOnLoadHandle;
            s_Active = new SceneData { Handle = ++s_NextHandle, Name = string.Empty, Loaded = true };
            s_Scenes.Add(s_Active);
            s_Building = null;
        }
    }
}
