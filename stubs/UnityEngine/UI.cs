// Stands in for the Unity engine: the UI components Text and Image (UnityEngine.UI). Nothing is drawn;
// they keep what is set on them.
namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Image : MonoBehaviour
    {
        private Material _material;

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>The material it draws with; its own one unless one is set.</summary>
        public Material material
        {
            get => _material ?? (_material = new Material((Shader)null));
            set => _material = value;
        }
    }
}
