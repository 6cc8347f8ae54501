// Stand-in for Unity's UnityEngine value types, attributes and WWWForm (the engine can't be had here): Color, Sprite, SerializeField, HideInInspector, CreateAssetMenu, RequireComponent, a url-encoded form.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Color carries r, g, b and a fields and constructors, but this stub is an empty
    /// struct that holds no colour.
    /// </summary>
    [Serializable]
    public struct Color
    {
    }

    public sealed class Sprite : Object
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent(Type requiredComponent) : Attribute
    {
        public Type m_Type0 = requiredComponent;
    }

    public class WWWForm
    {
        private readonly List<string> fields = new();

        public void AddField(string fieldName, string value) => fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value ?? ""));

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));
    }
}
