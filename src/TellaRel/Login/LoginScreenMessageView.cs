/*
 * SetText replaces only the label text and leaves the view's visibility as it was.
 */
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    public class LoginScreenMessageView : View
    {
        [SerializeField] Text text;

        public void SetText(string message)
        {
            text.text = message;
        }
    }        
}
