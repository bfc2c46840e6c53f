// Stand-in for TextMesh Pro's TMP_Text and TextMeshProUGUI: the text and size are kept; nothing draws.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected float m_fontSize = 36f;

        public virtual string text
        {
            get { return m_text; }
            set { if (m_text == value) return; m_text = value; SetVerticesDirty(); }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set { if (m_fontSize == value) return; m_fontSize = value; SetVerticesDirty(); }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
