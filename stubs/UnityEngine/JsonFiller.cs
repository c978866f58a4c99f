// Stand-in for Unity's asset deserialisation: fills the fields Unity would serialise (public and [SerializeField],
// not [NonSerialized]) from a JSON document: numbers, strings, enums (by name or number), nested [Serializable]
// classes and structs (Vector2/3, Color... as {"x":..} objects), lists, arrays, and engine objects given as a
// Resources path string.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    internal static class JsonFiller
    {
        // An optional "$type" member names the concrete type when the caller asks for a base type.
        private const string TypeMember = "$type";
        private const int MaxDepth = 10;

        public static Object CreateAsset(JsonElement root, Type askedType, string name)
        {
            Type type = ResolveType(root, askedType);
            if (type == null || type.IsAbstract || !typeof(Object).IsAssignableFrom(type))
            {
                Debug.LogWarning("Resources: the data file for '" + name + "' does not say which " + askedType.Name + " type it holds.");
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                ScriptableObject asset = ScriptableObject.CreateUninitialised(type);
                asset.name = name;
                Fill(asset, root, 0);
                ObjectCloner.Notify(asset, false);
                asset.Initialise();
                return asset;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                GameObject prefab = Engine.CreatePrefab(name);
                if (type == typeof(GameObject))
                {
                    return prefab;
                }
                Component component = prefab.AddComponent(type);
                if (component != null)
                {
                    Fill(component, root, 0);
                    ObjectCloner.Notify(component, false);
                }
                return component;
            }
            Object instance = (Object)Activator.CreateInstance(type, true);
            instance.name = name;
            Fill(instance, root, 0);
            return instance;
        }

        private static Type ResolveType(JsonElement root, Type askedType)
        {
            JsonElement typeName;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty(TypeMember, out typeName) && typeName.ValueKind == JsonValueKind.String)
            {
                string wanted = typeName.GetString();
                foreach (Type candidate in typeof(JsonFiller).Assembly.GetTypes())
                {
                    if ((candidate.FullName == wanted || candidate.Name == wanted) && askedType.IsAssignableFrom(candidate))
                    {
                        return candidate;
                    }
                }
            }
            return askedType;
        }

        // Fills the serialised fields of target that the JSON object names.
        public static void Fill(object target, JsonElement json, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            foreach (FieldInfo field in SerialisedFields(target.GetType()))
            {
                JsonElement value;
                if (!TryGetMember(json, field.Name, out value))
                {
                    continue;
                }
                object current = field.GetValue(target);
                object read;
                if (TryRead(value, field.FieldType, current, depth, out read))
                {
                    field.SetValue(target, read);
                }
            }
        }

        private static bool TryGetMember(JsonElement json, string name, out JsonElement value)
        {
            // The exact name is tried first, then a case-insensitive match, whereas Unity's
            // serializer matches field names exactly: a member "Speed" fills a field speed here
            // but not in Unity.
            if (json.TryGetProperty(name, out value))
            {
                return true;
            }
            foreach (JsonProperty property in json.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
            return false;
        }

        private static IEnumerable<FieldInfo> SerialisedFields(Type type)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField), true))
                    {
                        yield return field;
                    }
                }
            }
        }

        private static bool TryRead(JsonElement json, Type type, object current, int depth, out object result)
        {
            result = null;
            if (depth > MaxDepth)
            {
                return false;
            }
            Type nullable = Nullable.GetUnderlyingType(type);
            if (nullable != null)
            {
                type = nullable;
            }
            // A JSON null sets any reference field to null, including [Serializable] classes,
            // lists and arrays, which Unity never leaves null after loading but gives an empty
            // instance instead.
            if (json.ValueKind == JsonValueKind.Null)
            {
                if (type.IsValueType)
                {
                    return false;
                }
                return true;
            }
            if (type == typeof(string))
            {
                result = json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
                return true;
            }
            if (type == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False)
                {
                    result = json.GetBoolean();
                    return true;
                }
                if (json.ValueKind == JsonValueKind.Number)
                {
                    result = json.GetDouble() != 0.0;
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.Number)
                {
                    result = Enum.ToObject(type, json.GetInt64());
                    return true;
                }
                object parsed;
                if (json.ValueKind == JsonValueKind.String && Enum.TryParse(type, json.GetString(), true, out parsed))
                {
                    result = parsed;
                    return true;
                }
                return false;
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (type == typeof(char) && json.ValueKind == JsonValueKind.String)
                {
                    string text = json.GetString();
                    result = text.Length > 0 ? text[0] : '\0';
                    return true;
                }
                if (json.ValueKind == JsonValueKind.Number)
                {
                    long whole;
                    if (type == typeof(float) || type == typeof(double))
                    {
                        result = Convert.ChangeType(json.GetDouble(), type, CultureInfo.InvariantCulture);
                    }
                    else if (type == typeof(decimal))
                    {
                        result = json.GetDecimal();
                    }
                    else if (json.TryGetInt64(out whole))
                    {
                        result = Convert.ChangeType(whole, type, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        result = Convert.ChangeType(Math.Round(json.GetDouble()), type, CultureInfo.InvariantCulture);
                    }
                    return true;
                }
                if (json.ValueKind == JsonValueKind.String)
                {
                    result = Convert.ChangeType(json.GetString(), type, CultureInfo.InvariantCulture);
                    return true;
                }
                return false;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // An engine object is referenced by its Resources path.
                if (json.ValueKind == JsonValueKind.String)
                {
                    result = Resources.Load(json.GetString(), type);
                    return true;
                }
                return false;
            }
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                if (json.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                Type elementType = type.GetElementType();
                Array array = Array.CreateInstance(elementType, json.GetArrayLength());
                int i = 0;
                foreach (JsonElement item in json.EnumerateArray())
                {
                    object element;
                    if (TryRead(item, elementType, null, depth + 1, out element))
                    {
                        array.SetValue(element, i);
                    }
                    i++;
                }
                result = array;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (json.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                Type elementType = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (JsonElement item in json.EnumerateArray())
                {
                    object element;
                    list.Add(TryRead(item, elementType, null, depth + 1, out element) ? element : Default(elementType));
                }
                result = list;
                return true;
            }
            if (json.ValueKind == JsonValueKind.Object && (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false)))
            {
                object instance = current ?? CreateInstance(type);
                FillFieldsAndProperties(instance, json, depth + 1);
                result = instance;
                return true;
            }
            return false;
        }

        // Nested classes and structs: serialised fields first, then public settable properties the JSON names
        // (value types such as Rect expose their parts as properties).
        private static void FillFieldsAndProperties(object instance, JsonElement json, int depth)
        {
            Fill(instance, json, depth);
            Type type = instance.GetType();
            if (!type.IsValueType)
            {
                return;
            }
            // Unity's serializer reads only fields, never properties, whereas this stub also sets
            // a struct's public writable properties; a name that matches a public field is
            // skipped, so the field read by Fill wins.
            foreach (JsonProperty property in json.EnumerateObject())
            {
                if (type.GetField(property.Name, BindingFlags.Instance | BindingFlags.Public) != null)
                {
                    continue;
                }
                PropertyInfo info = type.GetProperty(property.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (info == null || !info.CanWrite || info.GetIndexParameters().Length != 0)
                {
                    continue;
                }
                object value;
                if (TryRead(property.Value, info.PropertyType, null, depth + 1, out value))
                {
                    info.SetValue(instance, value);
                }
            }
        }

        private static object CreateInstance(Type type)
        {
            if (type.IsValueType)
            {
                return Activator.CreateInstance(type);
            }
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        private static object Default(Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
