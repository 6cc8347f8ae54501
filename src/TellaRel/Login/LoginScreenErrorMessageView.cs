/*
 * Display shows the view only for a non-empty message and hides it otherwise, but it writes the
 * text in both cases.
 */
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class LoginScreenErrorMessageView : View {
        [SerializeField] Text text;

        public void Display(string message) {
            bool visible = !string.IsNullOrEmpty(message); 
            SetVisible(visible);
            text.text = message;
        }
    }
}
