// Stand-in for Unity's Instantiate: copies a GameObject with its children and each component's fields (references
// into the copied hierarchy point at the copies, other engine objects are shared, lists, arrays and [Serializable]
// classes are copied), then wakes the copy up; ScriptableObjects and other assets are copied field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        private const int MaxDepth = 10;
        private static readonly object Keep = new object();
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_StructsWithReferences = new Dictionary<Type, bool>();

        // The engine's own bookkeeping fields are not copied: the copy is built through the engine instead.
        private static readonly HashSet<Type> s_CoreTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
            typeof(ScriptableObject), typeof(GameObject)
        };

        public static Object Instantiate(Object original, Transform parent, bool worldSpace, bool hasPose, Vector3 position,
            Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceObject = original as GameObject;
            if (sourceObject == null && original is Component component)
            {
                sourceObject = component.gameObject;
            }
            if (sourceObject == null)
            {
                return CloneAsset(original);
            }

            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneObjectTree(sourceObject, null, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    Notify(source, true);
                    CopyFields(source, pair.Value, map, 0);
                    Notify(pair.Value, false);
                    if (source is Behaviour sourceBehaviour)
                    {
                        ((Behaviour)pair.Value).SetEnabledSilently(sourceBehaviour.enabled);
                    }
                }
            }
            clone.name = sourceObject.name + "(Clone)";

            Transform from = sourceObject.transform;
            Transform to = clone.transform;
            if (parent != null)
            {
                to.SetParent(parent, false);
            }
            if (hasPose)
            {
                to.position = position;
                to.rotation = rotation;
            }
            else if (parent == null || worldSpace)
            {
                to.position = from.position;
                to.rotation = from.rotation;
            }

            bool asAsset = parent != null && parent.gameObject.m_IsAsset;
            int scene = parent != null ? parent.gameObject.m_SceneHandle : SceneManager.CurrentSceneHandleForNewObjects;
            foreach (GameObject go in Engine.Subtree(clone))
            {
                go.m_IsAsset = asAsset;
                go.m_SceneHandle = asAsset ? 0 : scene;
            }
            if (clone.activeInHierarchy)
            {
                Engine.PropagateActivity(clone, true);
            }

            object result;
            return map.TryGetValue(original, out result) ? (Object)result : clone;
        }

        // Builds the copy of one GameObject and its children, outside the scene and without messages for now.
        private static GameObject CloneObjectTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            bool isRect = source.transform is RectTransform;
            GameObject clone = isRect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            clone.m_IsAsset = true;
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            map[source] = clone;

            Transform from = source.transform;
            Transform to = clone.transform;
            map[from] = to;
            if (parent != null)
            {
                to.SetParent(parent, false);
            }
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            if (isRect)
            {
                CopyFields(from, to, map, 0);
            }

            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }
                Component copy = clone.CreateComponentInstance(component.GetType());
                clone.AttachComponent(copy);
                copy.hideFlags = component.hideFlags;
                map[component] = copy;
            }
            foreach (Transform child in from.m_Children.ToArray())
            {
                CloneObjectTree(child.gameObject, to, map);
            }
            return clone;
        }

        private static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            Object clone;
            ScriptableObject asset = original as ScriptableObject;
            if (asset != null)
            {
                clone = ScriptableObject.CreateUninitialised(type);
            }
            else
            {
                clone = (Object)CreateInstance(type);
            }
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            map[original] = clone;
            Notify(original, true);
            CopyFields(original, clone, map, 0);
            Notify(clone, false);
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            if (asset != null)
            {
                ((ScriptableObject)clone).Initialise();
            }
            return clone;
        }

        // Sends ISerializationCallbackReceiver's message (before saving an original, after filling a copy or a load).
        internal static void Notify(object target, bool beforeSerialize)
        {
            ISerializationCallbackReceiver receiver = target as ISerializationCallbackReceiver;
            if (receiver == null)
            {
                return;
            }
            try
            {
                if (beforeSerialize)
                {
                    receiver.OnBeforeSerialize();
                }
                else
                {
                    receiver.OnAfterDeserialize();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
        }

        private static object CreateInstance(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            if (ctor != null)
            {
                return ctor.Invoke(null);
            }
            object instance = RuntimeHelpers.GetUninitializedObject(type);
            return instance;
        }

        // The fields a copy carries: every instance field below the engine's own base classes, except [NonSerialized]
        // ones and delegates (Unity does not serialize either; the copy keeps what its constructor gave).
        private static FieldInfo[] FieldsOf(Type type)
        {
            FieldInfo[] fields;
            if (s_Fields.TryGetValue(type, out fields))
            {
                return fields;
            }
            List<FieldInfo> list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && !s_CoreTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    // This stub also copies private fields without [SerializeField], readonly
                    // fields and auto-property backing fields, whereas Unity's Instantiate copies
                    // only the fields it serializes (public or [SerializeField], not readonly) and
                    // leaves the rest as the clone's constructor set them.
                    if (field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType) || field.IsLiteral)
                    {
                        continue;
                    }
                    list.Add(field);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo field in FieldsOf(source.GetType()))
            {
                object value = CopyValue(field.GetValue(source), map, depth);
                if (value != Keep)
                {
                    field.SetValue(target, value);
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null)
            {
                return null;
            }
            if (value is Object)
            {
                object mapped;
                return map.TryGetValue(value, out mapped) ? mapped : value;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is Delegate || value is Type)
            {
                return value;
            }
            // Any struct is copied here, with or without [Serializable], whereas Unity does not
            // serialize a field of a non-serializable struct type, so in its clone that field
            // keeps what the constructor gave.
            if (type.IsValueType)
            {
                // The boxed value is already a copy; only reference fields inside need copying.
                if (depth < MaxDepth && HasReferenceFields(type))
                {
                    CopyFields(value, value, map, depth + 1);
                }
                return value;
            }
            if (depth >= MaxDepth)
            {
                return Keep;
            }
            object existing;
            if (map.TryGetValue(value, out existing))
            {
                return existing;
            }
            Array array = value as Array;
            if (array != null)
            {
                if (array.Rank != 1)
                {
                    // A multi-dimensional array gets a shallow Clone in this stub, whereas Unity
                    // does not serialize such arrays, so its clone keeps whatever the constructor
                    // put in that field.
                    return array.Clone();
                }
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    object element = CopyValue(array.GetValue(i), map, depth + 1);
                    copy.SetValue(element == Keep ? null : element, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object element in (IList)value)
                {
                    object item = CopyValue(element, map, depth + 1);
                    list.Add(item == Keep ? null : item);
                }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !(value is IEnumerable))
            {
                // The copy here keeps the value's runtime type, and the map copies an instance
                // reached twice only once, so shared references survive, whereas Unity copies a
                // plain [Serializable] class by the field's declared type and gives each reference
                // its own copy.
                object copy = CreateInstance(type);
                map[value] = copy;
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return Keep;
        }

        private static bool HasReferenceFields(Type type)
        {
            bool result;
            if (s_StructsWithReferences.TryGetValue(type, out result))
            {
                return result;
            }
            result = false;
            foreach (FieldInfo field in FieldsOf(type))
            {
                Type fieldType = field.FieldType;
                if (fieldType.IsPrimitive || fieldType.IsEnum || fieldType == typeof(string) || fieldType == type)
                {
                    continue;
                }
                if (!fieldType.IsValueType || HasReferenceFields(fieldType))
                {
                    result = true;
                    break;
                }
            }
            s_StructsWithReferences[type] = result;
            return result;
        }
    }
}
