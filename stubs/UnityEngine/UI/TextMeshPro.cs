// Stand-in for the Unity engine's TextMesh Pro package (TMPro): text components and font assets as plain state.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private TMP_FontAsset _font;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public Material fontSharedMaterial { get; set; }

        public TMP_FontAsset font
        {
            get => _font;
            set
            {
                _font = value;
                if (value != null && value.material != null) fontSharedMaterial = value.material;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
