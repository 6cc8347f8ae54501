// Stand-in for Unity's UnityEngine.UI and UnityEngine.Events (the engine can't be had here): Button, Text, Image and UnityEvent as plain components; a click is onClick.Invoke().
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void RemoveListener(UnityAction call) => listeners.RemoveAll(l => l == call);

        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in listeners.ToArray())
            {
                listener();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; } = new();
    }
}
