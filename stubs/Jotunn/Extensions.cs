// Stand-in for Jotunn (extensions and utils namespaces), not the real library.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
        // Parents a UI object (keeping local values) and sets its anchors, position and size.
        public static RectTransform PlaceUI(this GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }
    }
}

namespace Jotunn.Utils
{
    // The mod imports Jotunn.Utils but uses none of its types; this keeps the namespace present.
    public static class JotunnUtils
    {
    }
}
