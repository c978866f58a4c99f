// Stand-in for UnityEngine.GameObject: a named, tagged, layered holder of components with a Transform, its own
// active flag and the hierarchy's one; adding components and (de)activating raise Unity's messages through Engine.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [ThreadStatic]
        internal static GameObject s_ConstructingOwner;

        private static readonly Dictionary<Type, bool> s_AddableRequired = new Dictionary<Type, bool>();

        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroyOnLoad;
        internal bool m_IsAsset;
        internal int m_SceneHandle;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, null)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool wantsRect = false;
            if (components != null)
            {
                foreach (Type type in components)
                {
                    wantsRect |= type == typeof(RectTransform);
                }
            }
            m_Transform = (Transform)CreateComponentInstance(wantsRect ? typeof(RectTransform) : typeof(Transform));
            m_Components.Add(m_Transform);
            m_SceneHandle = SceneManager.CurrentSceneHandleForNewObjects;
            Engine.RegisterGameObject(this);
            if (components != null)
            {
                foreach (Type type in components)
                {
                    if (type != typeof(Transform) && type != typeof(RectTransform))
                    {
                        AddComponent(type);
                    }
                }
            }
        }

        // Builds an object outside every scene, as a prefab asset is: it is never active in the hierarchy, so its
        // components receive no messages, it is not found by Find/FindObjectsOfType and no scene load destroys it.
        // Instantiate makes live copies of it.
        internal static GameObject CreateAsset(string name)
        {
            GameObject go = new GameObject(name);
            go.m_IsAsset = true;
            go.m_SceneHandle = 0;
            return go;
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        /// <summary>
        /// Any int is kept as the layer in this stub, whereas Unity accepts only layers 0 to 31 and
        /// reports an error for any other value.
        /// </summary>
        public int layer { get; set; }

        public string tag
        {
            get { return m_Tag; }
            // Any non-empty string is accepted as a tag in this stub, while Unity throws for a tag
            // that is not defined in its tag list.
            set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        }

        public bool CompareTag(string tag)
        {
            // An undefined tag simply compares unequal in this stub, while Unity reports an error
            // when asked to compare against a tag that is not defined.
            return m_Tag == tag;
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf || m_IsAsset)
                {
                    return false;
                }
                Transform parent = m_Transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        // Component searches treat a prefab's objects by their own active flags, as Unity does for prefab assets.
        private bool IsActiveForSearch
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_ActiveSelf)
                    {
                        return false;
                    }
                }
                return !m_Destroyed;
            }
        }

        public Scene scene
        {
            get
            {
                GameObject root = m_Transform.root.gameObject;
                if (root.m_IsAsset)
                {
                    return default(Scene);
                }
                if (root.m_DontDestroyOnLoad)
                {
                    return SceneManager.DontDestroyOnLoadScene;
                }
                return new Scene(root.m_SceneHandle);
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed)
            {
                return;
            }
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            bool after = activeInHierarchy;
            if (before != after)
            {
                Engine.PropagateActivity(this, after);
            }
        }

        #region Components

        internal Component CreateComponentInstance(Type type)
        {
            GameObject saved = s_ConstructingOwner;
            s_ConstructingOwner = this;
            try
            {
                Component component = (Component)Activator.CreateInstance(type, true);
                component.m_GameObject = this;
                return component;
            }
            finally
            {
                s_ConstructingOwner = saved;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + componentType + "' is not a component type that can be added.");
                return null;
            }
            if (componentType == typeof(Transform))
            {
                return m_Transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return ReplaceTransformWithRect();
            }
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it disallows several of its kind.");
                return null;
            }
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null && CanAddRequired(required))
                    {
                        AddComponent(required);
                    }
                }
            }
            Component component = CreateComponentInstance(componentType);
            AttachComponent(component);
            if (activeInHierarchy)
            {
                component.RefreshActivity(true);
            }
            return component;
        }

        // An engine base type (Collider2D, Renderer...) cannot be added itself: Unity wants one of its kinds there.
        private static bool CanAddRequired(Type type)
        {
            bool result;
            if (s_AddableRequired.TryGetValue(type, out result))
            {
                return result;
            }
            result = !type.IsAbstract;
            if (result && type.Namespace != null && type.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))
            {
                foreach (Type other in type.Assembly.GetTypes())
                {
                    if (other != type && type.IsAssignableFrom(other))
                    {
                        result = false;
                        break;
                    }
                }
            }
            s_AddableRequired[type] = result;
            return result;
        }

        internal void AttachComponent(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            Engine.RegisterComponent(component);
        }

        private RectTransform ReplaceTransformWithRect()
        {
            RectTransform existing = m_Transform as RectTransform;
            if (existing != null)
            {
                return existing;
            }
            RectTransform rect = (RectTransform)CreateComponentInstance(typeof(RectTransform));
            rect.TakeOverFrom(m_Transform);
            m_Components[0] = rect;
            m_Transform.m_Destroyed = true;
            m_Transform = rect;
            return rect;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_Components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_Components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> result = new List<T>();
            foreach (Component component in m_Components)
            {
                if (component is T found)
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || IsActiveForSearch)
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            CollectInChildren(result, includeInactive);
            return result.ToArray();
        }

        private void CollectInChildren<T>(List<T> result, bool includeInactive)
        {
            if (includeInactive || IsActiveForSearch)
            {
                foreach (Component component in m_Components)
                {
                    if (component is T found)
                    {
                        result.Add(found);
                    }
                }
            }
            foreach (Transform child in m_Transform.m_Children)
            {
                child.gameObject.CollectInChildren(result, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.IsActiveForSearch)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return default(T);
        }

        #endregion

        #region Find

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            bool fromRoot = name.StartsWith("/", StringComparison.Ordinal);
            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                if (go.activeInHierarchy && MatchesPath(go, path, fromRoot))
                {
                    return go;
                }
            }
            return null;
        }

        private static bool MatchesPath(GameObject go, string[] path, bool fromRoot)
        {
            Transform t = go.transform;
            for (int i = path.Length - 1; i >= 0; i--)
            {
                if (t == null || t.gameObject.name != path[i])
                {
                    return false;
                }
                t = t.parent;
            }
            return !fromRoot || t == null;
        }

        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in Engine.LiveGameObjects())
            {
                // An undefined tag gives null in this stub, the same as a defined tag that no
                // active object carries, unlike Unity, which throws for a tag that is not defined.
                if (go.activeInHierarchy && go.CompareTag(tag))
                {
                    return go;
                }
            }
            return null;
        }

        #endregion
    }
}
