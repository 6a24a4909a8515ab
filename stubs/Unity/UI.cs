// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro) (the engine is not available
// here): graphics hold their colour, text and font; nothing is drawn.
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
    }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
