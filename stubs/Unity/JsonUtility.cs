// Stand-in for Unity's UnityEngine.JsonUtility (the engine can't be had here): Unity's serialization rules (public and [SerializeField] fields of [Serializable] types) on top of Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly object Skip = new();
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new();

        public static string ToJson(object obj)
        {
            var type = obj?.GetType();
            if (type == null)
            {
                return "";
            }
            return IsScalar(type) || IsCollection(type) ? "{}" : WriteObject(obj, type, 0).ToString(Formatting.None);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default;
            }
            if (typeof(T).IsAbstract || typeof(T).IsSubclassOf(typeof(Object)))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + typeof(T).Name + ".'");
            }
            var instance = Create(typeof(T));
            ReadObject(Parse(json), instance, typeof(T), 0);
            return (T)instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrEmpty(json))
            {
                ReadObject(Parse(json), objectToOverwrite, objectToOverwrite.GetType(), 0);
            }
        }

        /// <summary>Bad JSON, or a root that is no object, is an ArgumentException, as in Unity.</summary>
        private static JObject Parse(string json)
        {
            try
            {
                using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
                var token = JToken.ReadFrom(reader);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                    {
                        throw new JsonReaderException("The document root must not be followed by other values.");
                    }
                }
                return token as JObject ?? throw new ArgumentException("JSON must represent an object type.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>The fields Unity serializes, base class first: public or [SerializeField], not readonly, of a serializable type.</summary>
        private static FieldInfo[] SerializedFields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var x = t; x != null && x != typeof(object) && x != typeof(Object) && x != typeof(ScriptableObject)
                 && x != typeof(MonoBehaviour) && x != typeof(Component) && x != typeof(ValueType); x = x.BaseType)
            {
                chain.Insert(0, x);
            }
            return chain.SelectMany(declaring => declaring.GetFields(AnyInstance | BindingFlags.DeclaredOnly))
                .Where(field => !field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized
                    && (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                    && IsSerializable(field.FieldType, true))
                .ToArray();
        });

        private static bool IsScalar(Type type) =>
            (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(string) || type.IsEnum;

        private static bool IsCollection(Type type) => type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>));

        private static Type ElementType(Type type) => type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];

        private static bool IsSerializable(Type type, bool allowCollection)
        {
            if (IsScalar(type))
            {
                return true;
            }
            if (IsCollection(type))
            {
                return allowCollection && (!type.IsArray || type.GetArrayRank() == 1) && IsSerializable(ElementType(type), false);
            }
            // Unity's JsonUtility writes a field that holds any UnityEngine.Object as a reference
            // by instance ID. This stub keeps only ScriptableObject fields, and it writes and
            // reads them inline as nested JSON objects. Fields typed as MonoBehaviour, Component
            // or any other Object type are left out entirely.
            if (typeof(Object).IsAssignableFrom(type))
            {
                return typeof(ScriptableObject).IsAssignableFrom(type);
            }
            return !type.IsAbstract && !type.IsGenericTypeDefinition && !type.IsPointer
                && !(type.Namespace ?? "").StartsWith("System", StringComparison.Ordinal)
                && (type.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static object Create(Type type)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return ScriptableObject.CreateInstance(type);
            }
            if (type.IsValueType || type.GetConstructor(AnyInstance, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, nonPublic: true);
            }
            // Unity builds objects without a parameterless constructor without running one.
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        private static JObject WriteObject(object obj, Type type, int depth)
        {
            var json = new JObject();
            foreach (var field in SerializedFields(type))
            {
                var value = WriteValue(field.FieldType, field.GetValue(obj), depth);
                if (value != null)
                {
                    json[field.Name] = value;
                }
            }
            return json;
        }

        /// <summary>Enums as numbers, null as "" or a default instance (Unity has no null for these).</summary>
        private static JToken WriteValue(Type type, object value, int depth)
        {
            if (IsScalar(type))
            {
                return new JValue(type.IsEnum ? Convert.ToInt64(value) : value ?? "");
            }
            if (IsCollection(type))
            {
                var elementType = ElementType(type);
                return new JArray(((IEnumerable)value ?? Array.Empty<object>()).Cast<object>()
                    .Select(item => WriteValue(elementType, item, depth + 1) ?? JValue.CreateNull()));
            }
            if (depth >= MaxDepth)
            {
                return null;
            }
            // A ScriptableObject is written here as a copy of its own fields, using its runtime
            // type. Unity would write only a reference to the asset. A null or destroyed asset
            // leaves the field out of the JSON.
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return value is Object asset && asset ? WriteObject(value, value.GetType(), depth + 1) : null;
            }
            return WriteObject(value ?? Create(type), type, depth + 1);
        }

        private static void ReadObject(JObject json, object target, Type type, int depth)
        {
            foreach (var field in SerializedFields(type))
            {
                try
                {
                    var value = json.TryGetValue(field.Name, out var token) ? ReadValue(field.FieldType, token, field.GetValue(target), depth) : Skip;
                    if (value != Skip)
                    {
                        field.SetValue(target, value);
                    }
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                {
                    // Unity leaves a field it cannot read as it was.
                }
            }
        }

        /// <summary>The value for a field, or Skip when the token does not fit its type.</summary>
        private static object ReadValue(Type type, JToken token, object existing, int depth)
        {
            var kind = token.Type;
            if (type == typeof(string))
            {
                return kind == JTokenType.String ? (string)token : Skip;
            }
            if (type.IsEnum)
            {
                if (kind == JTokenType.Integer)
                {
                    return Enum.ToObject(type, (long)token);
                }
                return kind == JTokenType.String && Enum.TryParse(type, (string)token, true, out var parsed) ? parsed : Skip;
            }
            if (IsScalar(type))
            {
                bool fits = kind == JTokenType.Integer || (kind == JTokenType.Float && type != typeof(bool)) || (kind == JTokenType.Boolean && type == typeof(bool));
                return fits ? Convert.ChangeType(((JValue)token).Value, type) : Skip;
            }
            if (IsCollection(type))
            {
                if (token is not JArray array)
                {
                    return Skip;
                }
                var elementType = ElementType(type);
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in array)
                {
                    var element = ReadValue(elementType, item, null, depth + 1);
                    list.Add(element != Skip ? element : Default(elementType));
                }
                if (!type.IsArray)
                {
                    return list;
                }
                var result = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(result, 0);
                return result;
            }
            if (token is not JObject nested || depth >= MaxDepth)
            {
                return Skip;
            }
            var instance = existing is Object asset && !asset ? null : existing;
            instance ??= Create(type);
            if (instance == null)
            {
                return Skip;
            }
            ReadObject(nested, instance, instance is ScriptableObject ? instance.GetType() : type, depth + 1);
            return instance;
        }

        private static object Default(Type type)
        {
            if (type == typeof(string))
            {
                return "";
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
