// Stand-in for Unity's UI (Canvas, Font, Text, Image); not Unity's code. Nothing is rendered: each
// component keeps the values set on it and hands them back, with Unity's defaults (Text starts
// empty, size 14, upper left, wrapping; a null text reads back as "").
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }

    /// <summary>A font made from an operating system font keeps the requested name and size.</summary>
    public sealed class Font : Object
    {
        public int fontSize { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new() { name = fontname, fontSize = size };
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour { }

    public class Text : Graphic
    {
        private string value = "";

        public string text { get => value; set => this.value = value ?? ""; }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;

        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
    }

    public class Image : Graphic { }
}
