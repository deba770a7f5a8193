using UnityEngine;

namespace BeastTribesFixesMod
{
    // Marks a preview object with the player whose hair it shows.
    internal sealed class HairPreviewSource : MonoBehaviour
    {
        internal Player? Source;
    }
}
