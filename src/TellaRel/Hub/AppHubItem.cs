/*
 * Extends AppItem with a serialized RadialCarouselItem prefab, which the Prefab property exposes
 * read-only.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.Hub
{
    [Serializable]
    public class AppHubItem : AppItem
    {
        [SerializeField]
        private RadialCarouselItem prefab;
        public RadialCarouselItem Prefab => prefab;
    }
}
