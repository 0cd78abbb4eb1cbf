// Stand-in for Unity's uGUI (UnityEngine.UI): Graphic, MaskableGraphic and Image as property
// holders; nothing is laid out or drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        // As with the engine's required RectTransform, a plain Transform is swapped for one on
        // first use.
        public RectTransform rectTransform
        {
            get
            {
                if (gameObject == null)
                {
                    return null;
                }
                return transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple = 0,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum OriginVertical
        {
            Bottom = 0,
            Top = 1
        }

        private float m_fillAmount = 1f;

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public FillMethod fillMethod { get; set; } = FillMethod.Horizontal;

        public int fillOrigin { get; set; }

        // Clamped to 0..1 like the engine's.
        public float fillAmount
        {
            get => m_fillAmount;
            set => m_fillAmount = value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
