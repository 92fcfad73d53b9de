// Stand-in for the engine's text package (TMPro): text labels and input fields that hold their
// text and settings, with no glyph layout or drawing.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.MaskableGraphic { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
    public enum TextAlignmentOptions { }
}
