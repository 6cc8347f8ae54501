using UnityEngine;

namespace TellaRel.Hub
{
    /// <summary>
    /// The apps hub's carousel entry; AppHubItem names its prefab.
    /// </summary>
    public class RadialCarouselItem : MonoBehaviour
    {
    }
}
