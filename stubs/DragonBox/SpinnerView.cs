// Stand-in for the maker's DragonBox.Views.Spinners.SpinnerView, which can't be had here: shown while anyone holds it.
using System.Collections.Generic;
using UnityEngine;

namespace DragonBox.Views.Spinners
{
    /// <summary>
    /// Each requester shows the spinner by holding it and lets go with SetVisible(false, itself);
    /// its GameObject is active while at least one requester holds it.
    /// </summary>
    public class SpinnerView : MonoBehaviour
    {
        private readonly HashSet<object> requesters = new HashSet<object>();

        private void Awake()
        {
            Apply();
        }

        public void SetVisible(bool visible, object requester)
        {
            if (visible)
            {
                requesters.Add(requester);
            }
            else
            {
                requesters.Remove(requester);
            }

            Apply();
        }

        private void Apply()
        {
            var visible = requesters.Count > 0;
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }
    }
}
