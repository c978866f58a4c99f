// Stand-in for UnityEngine.Object: the base of every engine object, with Unity's "destroyed equals null" comparison,
// Instantiate as a deep copy (see ObjectCloner), deferred Destroy, DontDestroyOnLoad and FindObjectOfType(s).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    // Unity calls OnBeforeSerialize on an object being copied and OnAfterDeserialize on the copy or loaded asset.
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }

    public class Object
    {
        private static int s_NextInstanceId = 1;

        private int m_InstanceId;
        private string m_Name = string.Empty;
        internal bool m_Destroyed;
        internal bool m_Destroying;

        public Object()
        {
        }

        public string name
        {
            get { return GetNameInternal(); }
            set { SetNameInternal(value); }
        }

        public HideFlags hideFlags { get; set; }

        internal virtual string GetNameInternal()
        {
            // The base version returns the stored name even after the object is destroyed, whereas
            // Unity throws a MissingReferenceException when the name of a destroyed object is
            // read.
            return m_Name;
        }

        internal virtual void SetNameInternal(string value)
        {
            m_Name = value ?? string.Empty;
        }

        public int GetInstanceID()
        {
            if (m_InstanceId == 0)
            {
                m_InstanceId = s_NextInstanceId++;
            }
            return m_InstanceId;
        }

        internal bool IsAlive
        {
            get { return !m_Destroyed; }
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override int GetHashCode()
        {
            return GetInstanceID();
        }

        public override bool Equals(object other)
        {
            Object otherObject = other as Object;
            if (otherObject == null && other != null && !(other is Object))
            {
                return false;
            }
            return CompareObjects(this, otherObject);
        }

        private static bool CompareObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null;
            bool rhsNull = (object)rhs == null;
            if (lhsNull && rhsNull)
            {
                return true;
            }
            if (rhsNull)
            {
                return !lhs.IsAlive;
            }
            if (lhsNull)
            {
                return !rhs.IsAlive;
            }
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareObjects(exists, null);
        }

        #region Instantiate

        public static Object Instantiate(Object original)
        {
            return ObjectCloner.Instantiate(original, null, false, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent)
        {
            return ObjectCloner.Instantiate(original, parent, false, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            return ObjectCloner.Instantiate(original, parent, instantiateInWorldSpace, false, default(Vector3), default(Quaternion));
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return ObjectCloner.Instantiate(original, null, true, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return ObjectCloner.Instantiate(original, parent, true, true, position, rotation);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, parent);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Instantiate((Object)original, position, rotation, parent);
        }

        #endregion

        #region Destroy

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            DestroyImmediate(obj, false);
        }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
                return;
            }
            // allowDestroyingAssets is ignored in this stub, whereas Unity refuses to destroy an
            // asset, and logs an error, unless it is true.
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null)
            {
                return;
            }
            GameObject go = target as GameObject;
            if (go == null && target is Component component)
            {
                go = component.gameObject;
            }
            if (go == null)
            {
                return;
            }
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
            }
            go.m_DontDestroyOnLoad = true;
        }

        #endregion

        #region Find

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            foreach (Object obj in Engine.EnumerateLiveObjects(type, false))
            {
                return obj;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> result = new List<T>();
            foreach (Object obj in Engine.EnumerateLiveObjects(typeof(T), false))
            {
                result.Add((T)obj);
            }
            return result.ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> result = new List<Object>(Engine.EnumerateLiveObjects(type, false));
            Array array = Array.CreateInstance(type, result.Count);
            for (int i = 0; i < result.Count; i++)
            {
                array.SetValue(result[i], i);
            }
            return array as Object[] ?? result.ToArray();
        }

        #endregion
    }
}
