// Stand-in for TextMeshPro: the HUD text component with the style members that the plugin copies and sets.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft
    }

    public class TextMeshProUGUI : Graphic
    {
        public object font, fontSharedMaterial, spriteAsset;
        public Color outlineColor;
        public float outlineWidth, fontSize;
        public int fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
        public string text;
    }
}
