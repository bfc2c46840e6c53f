// Stand-in for UnityEngine.TextMesh: text and colour kept; nothing draws.
namespace UnityEngine
{
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
