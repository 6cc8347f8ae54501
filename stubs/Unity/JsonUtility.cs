// Stand-in for Unity's UnityEngine.JsonUtility (the engine can't be had here): Unity's serialization rules (public and [SerializeField] fields of [Serializable] types) on top of Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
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
        private static readonly object Skip = new object();
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            var type = obj.GetType();
            if (IsScalar(type) || type.IsArray || IsList(type))
            {
                return "{}";
            }
            var json = WriteObject(obj, type, 0);
            using (var text = new StringWriter(CultureInfo.InvariantCulture))
            using (var writer = new JsonTextWriter(text))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                json.WriteTo(writer);
                writer.Flush();
                return text.ToString();
            }
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (type.IsAbstract || type.IsSubclassOf(typeof(Object)))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            var root = Parse(json);
            var instance = Create(type);
            ReadObject(root, instance, type, 0);
            return instance;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (objectToOverwrite is Object && !(objectToOverwrite is MonoBehaviour || objectToOverwrite is ScriptableObject))
            {
                throw new ArgumentException("Engine object types cannot be overwritten from JSON outside of MonoBehaviour and ScriptableObject.");
            }
            var root = Parse(json);
            ReadObject(root, objectToOverwrite, objectToOverwrite.GetType(), 0);
        }

        private static JObject Parse(string json)
        {
            JToken token;
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    token = JToken.ReadFrom(reader);
                    while (reader.Read())
                    {
                        if (reader.TokenType != JsonToken.Comment)
                        {
                            throw new JsonReaderException("The document root must not be followed by other values.");
                        }
                    }
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            if (token is JObject obj)
            {
                return obj;
            }
            throw new ArgumentException("JSON must represent an object type.");
        }

        // ---- which fields Unity serializes ----

        private static FieldInfo[] SerializedFields(Type type)
        {
            return fieldCache.GetOrAdd(type, t =>
            {
                var chain = new List<Type>();
                for (var x = t; x != null && x != typeof(object) && x != typeof(Object) && x != typeof(ScriptableObject)
                     && x != typeof(MonoBehaviour) && x != typeof(Component) && x != typeof(ValueType); x = x.BaseType)
                {
                    chain.Add(x);
                }
                chain.Reverse();
                var fields = new List<FieldInfo>();
                foreach (var declaring in chain)
                {
                    foreach (var field in declaring.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized)
                        {
                            continue;
                        }
                        if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false))
                        {
                            continue;
                        }
                        if (IsSerializable(field.FieldType, true))
                        {
                            fields.Add(field);
                        }
                    }
                }
                return fields.ToArray();
            });
        }

        private static bool IsScalar(Type type)
        {
            return (type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr)) || type == typeof(string) || type.IsEnum;
        }

        private static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static Type ElementType(Type type)
        {
            return type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
        }

        private static bool IsSerializable(Type type, bool allowCollection)
        {
            if (IsScalar(type))
            {
                return true;
            }
            if ((type.IsArray && type.GetArrayRank() == 1) || IsList(type))
            {
                return allowCollection && IsSerializable(ElementType(type), false);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return typeof(ScriptableObject).IsAssignableFrom(type);
            }
            if (type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition || type.IsPointer)
            {
                return false;
            }
            if (type.Namespace != null && type.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                return false;
            }
            return (type.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static object Create(Type type)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return ScriptableObject.CreateInstance(type);
            }
            if (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                return Activator.CreateInstance(type, nonPublic: true);
            }
            // Unity builds objects without a parameterless constructor without running one.
            return RuntimeHelpers.GetUninitializedObject(type);
        }

        // ---- writing ----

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

        private static JToken WriteValue(Type type, object value, int depth)
        {
            if (type == typeof(string))
            {
                return new JValue((string)value ?? "");
            }
            if (type.IsEnum)
            {
                return new JValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            if (IsScalar(type))
            {
                return type == typeof(char) ? new JValue((int)(char)value) : new JValue(value);
            }
            if (type.IsArray || IsList(type))
            {
                var array = new JArray();
                if (value is IEnumerable items)
                {
                    var elementType = ElementType(type);
                    foreach (var item in items)
                    {
                        array.Add(WriteValue(elementType, item, depth + 1) ?? JValue.CreateNull());
                    }
                }
                return array;
            }
            if (depth >= MaxDepth)
            {
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                return value is Object asset && asset ? WriteObject(value, value.GetType(), depth + 1) : null;
            }
            // Unity has no null for serializable classes: a missing one is written as a default instance.
            value ??= Create(type);
            return WriteObject(value, type, depth + 1);
        }

        // ---- reading ----

        private static void ReadObject(JObject json, object target, Type type, int depth)
        {
            foreach (var field in SerializedFields(type))
            {
                if (!json.TryGetValue(field.Name, out var token))
                {
                    continue;
                }
                object value;
                try
                {
                    value = ReadValue(field.FieldType, token, field.GetValue(target), depth);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                {
                    continue;
                }
                if (value != Skip)
                {
                    field.SetValue(target, value);
                }
            }
        }

        private static object ReadValue(Type type, JToken token, object existing, int depth)
        {
            if (type == typeof(string))
            {
                return token.Type == JTokenType.String ? (string)token : Skip;
            }
            if (type.IsEnum)
            {
                if (token.Type == JTokenType.Integer)
                {
                    return Enum.ToObject(type, (long)token);
                }
                if (token.Type == JTokenType.String && Enum.TryParse(type, (string)token, true, out var parsed))
                {
                    return parsed;
                }
                return Skip;
            }
            if (type == typeof(bool))
            {
                if (token.Type == JTokenType.Boolean)
                {
                    return (bool)token;
                }
                return token.Type == JTokenType.Integer ? (long)token != 0 : Skip;
            }
            if (IsScalar(type))
            {
                if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
                {
                    return Convert.ChangeType(((JValue)token).Value, type, CultureInfo.InvariantCulture);
                }
                return Skip;
            }
            if (type.IsArray || IsList(type))
            {
                if (!(token is JArray array))
                {
                    return Skip;
                }
                var elementType = ElementType(type);
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in array)
                {
                    var element = ReadValue(elementType, item, null, depth + 1);
                    list.Add(element == Skip ? Default(elementType) : element);
                }
                if (!type.IsArray)
                {
                    return list;
                }
                var result = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(result, 0);
                return result;
            }
            if (!(token is JObject nested) || depth >= MaxDepth)
            {
                return Skip;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                var asset = existing as ScriptableObject;
                if (!asset)
                {
                    asset = ScriptableObject.CreateInstance(type);
                    if (asset == null)
                    {
                        return Skip;
                    }
                }
                ReadObject(nested, asset, asset.GetType(), depth + 1);
                return asset;
            }
            var instance = existing ?? Create(type);
            ReadObject(nested, instance, type, depth + 1);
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
