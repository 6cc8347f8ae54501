using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel
{
    /// <summary>
    /// Asks for the gate's buttons in a random order, named in the instruction. Pressing them in
    /// that order achieves the instruction; a wrong press starts over with a new order.
    /// </summary>
    public class ParentGateView : View
    {
        [SerializeField] private Text instruction;
        [SerializeField] private Button closeButton;
        [SerializeField] private ParentGateButton[] buttons;

        private readonly System.Random random = new System.Random();
        private ParentGateButton[] order = new ParentGateButton[0];
        private int pressed;

        public event Action OnInstructionAchieved;
        public event Action OnClose;

        public override void Start()
        {
            base.Start();
            closeButton.onClick.AddListener(OnCloseClicked);
            foreach (var button in buttons)
            {
                button.OnClick += OnButtonClicked;
            }
        }

        public void ToggleCloseButton(bool show)
        {
            closeButton.gameObject.SetActive(show);
        }

        /// <summary>
        /// Every showing asks for a new order, so an order seen once cannot simply be repeated.
        /// </summary>
        public override IEnumerator SetVisibleAnimation(bool visible)
        {
            if (visible)
            {
                NewInstruction();
            }

            return base.SetVisibleAnimation(visible);
        }

        private void NewInstruction()
        {
            order = buttons.OrderBy(_ => random.Next()).ToArray();
            pressed = 0;
            instruction.text = TellaRelManager.Instance.LocalizeText("parent_gate_instruction",
                string.Join(", ", order.Select(button => button.gameObject.name)));
        }

        private void OnButtonClicked(ParentGateButton sender)
        {
            if (sender != order[pressed])
            {
                NewInstruction();
                return;
            }

            pressed++;
            if (pressed == order.Length)
            {
                // A new order is ready for the next attempt, should the gate stay on screen.
                NewInstruction();
                OnInstructionAchieved?.Invoke();
            }
        }

        private void OnCloseClicked()
        {
            OnClose?.Invoke();
        }

        private void OnDestroy()
        {
            closeButton.onClick.RemoveListener(OnCloseClicked);
            foreach (var button in buttons)
            {
                button.OnClick -= OnButtonClicked;
            }
        }
    }
}
