/*
 * Wraps a UI Button as a tinted, shaped button that raises OnClick with itself as the sender.
 * Setting Color tints the background and both emboss layers together, while reading it returns the
 * background color alone. The click listener is added in Start and removed in OnDestroy, so
 * OnClick fires only between those two calls.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel
{
    public class ParentGateButton : MonoBehaviour
    {
        [SerializeField]
        private Button button;

        [SerializeField]
        private Image shape;
        [SerializeField]
        private Image background;
        [SerializeField]
        private Image embossShadow;
        [SerializeField]
        private Image embossHighlight;

        public event ParentGateButtonEventHandler OnClick;

        public Color Color
        {
            get => background.color;
            set
            {
                background.color = value;
                embossHighlight.color = value;
                embossShadow.color = value;
            }
        }

        public Sprite Shape
        {
            get => shape.sprite;
            set => shape.sprite = value;
        }

        void Start()
        {
            button.onClick.AddListener(OnClickHandler);
        }

        private void OnDestroy()
        {
            button.onClick.RemoveListener(OnClickHandler);
        }

        private void OnClickHandler()
        {
            // With no subscribers the null-conditional call makes a click a no-op.
            OnClick?.Invoke(this);
        }
    }
}
