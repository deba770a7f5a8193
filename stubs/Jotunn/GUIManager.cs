// Stand-in for Jotunn (GUIManager), not the real library.
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject _front;
        private static GameObject _back;
        private Font _averiaSerif;
        private Font _averiaSerifBold;

        public static GUIManager Instance { get; } = new GUIManager();

        // Whether a mod window currently blocks the game's input.
        public static bool IsInputBlocked { get; private set; }

        /// <summary>
        /// This stub only records the flag, whereas Jotunn also stops the game's player and camera
        /// input while input is blocked.
        /// </summary>
        public static void BlockInput(bool block)
        {
            IsInputBlocked = block;
        }

        // UI roots above and below the game's own HUD; recreated after a scene change destroyed them.
        public static GameObject CustomGUIFront => _front != null ? _front : _front = CreateRoot("CustomGUIFront");
        /// <summary>
        /// These roots are bare RectTransform objects in this stub, with no Canvas and no parent,
        /// unlike the canvas-backed roots Jotunn builds.
        /// </summary>
        public static GameObject CustomGUIBack => _back != null ? _back : _back = CreateRoot("CustomGUIBack");

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);

        public Font AveriaSerif => _averiaSerif ??= FindFont("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold => _averiaSerifBold ??= FindFont("AveriaSerifLibre-Bold");

        private static GameObject CreateRoot(string name)
        {
            var root = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
            return root;
        }

        // A loaded font of that name, else a new one.
        private static Font FindFont(string name)
        {
            foreach (Font font in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (font.name == name)
                {
                    return font;
                }
            }
            return new Font(name);
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            go.PlaceUI(parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject("Button", typeof(RectTransform));
            go.PlaceUI(parent, anchorMin, anchorMax, position, width, height);
            Image background = go.AddComponent<Image>();
            Button button = go.AddComponent<Button>();
            button.targetGraphic = background;
            GameObject label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        // A wooden background panel. Dragging needs a pointer, which this program has none of: the flag is kept only.
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform));
            go.PlaceUI(parent, anchorMin, anchorMax, position, width, height);
            // A flat brown colour stands in for the game's wooden panel sprite, which Jotunn's
            // panel uses.
            go.AddComponent<Image>().color = new Color(0.55f, 0.4f, 0.25f, 1f);
            return go;
        }
    }
}
