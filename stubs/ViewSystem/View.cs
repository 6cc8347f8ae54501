// Stand-in for the maker's valrovia.ViewSystem.View, which can't be had here: shows and hides its GameObject.
using System.Collections;
using UnityEngine;

namespace valrovia.ViewSystem
{
    /// <summary>
    /// SetVisible(true) activates the GameObject, then plays SetVisibleAnimation; SetVisible(false)
    /// plays it, then deactivates. A later call overrides an animation still playing. Visible's
    /// setter shows or hides at once.
    /// </summary>
    public class View : MonoBehaviour
    {
        private int change;

        public bool Visible
        {
            set
            {
                change++;
                gameObject.SetActive(value);
            }
        }

        public virtual void Start()
        {
        }

        public void SetVisible(bool visible)
        {
            var thisChange = ++change;
            if (visible)
            {
                gameObject.SetActive(true);
            }

            // The first step runs now, as StartCoroutine would; the rest needs the view active in
            // the hierarchy, like any coroutine.
            var animation = SetVisibleAnimation(visible);
            if (animation == null || !animation.MoveNext() || !gameObject.activeInHierarchy)
            {
                Finish(visible, thisChange);
                return;
            }

            StartCoroutine(PlayRest(animation, visible, thisChange));
        }

        public virtual IEnumerator SetVisibleAnimation(bool visible)
        {
            yield break;
        }

        private IEnumerator PlayRest(IEnumerator animation, bool visible, int thisChange)
        {
            do
            {
                yield return animation.Current;
            }
            while (thisChange == change && animation.MoveNext());

            Finish(visible, thisChange);
        }

        private void Finish(bool visible, int thisChange)
        {
            if (!visible && thisChange == change)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
