// Stand-in for TextMeshPro (TMPro): text graphics that hold their text and style; their glyphs are
// not meshed, and the host's `screen` prints the text itself.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        Left,
        Center
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Truncate
    }

    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset? font;
        public Material? fontSharedMaterial;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool richText = true;
        public TextOverflowModes overflowMode;

        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
