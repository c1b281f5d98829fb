// Stand-in for TextMesh Pro (TMPro; the package and its renderer are not available here): TMP_Text and
// TextMeshProUGUI hold their text and style; the text bounds come from rough metrics (half an em a
// character, 1.15 em a line, rich-text tags left out) placed by the alignment inside the rect.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes m_overflowMode;
        [SerializeField] private bool m_enableAutoSizing;
        [SerializeField] private bool m_richText = true;
        private Bounds m_textBounds;

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_alignment; set => m_alignment = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool enableAutoSizing { get => m_enableAutoSizing; set => m_enableAutoSizing = value; }

        private string Plain => TextMetrics.Plain(m_text, m_richText);
        public float preferredWidth => TextMetrics.Width(m_text, m_fontSize, m_richText);
        public float preferredHeight => TextMetrics.Lines(m_text) * m_fontSize * 1.15f;

        // Bounds of the laid-out text in the rect's local space; updated by ForceMeshUpdate.
        public Bounds textBounds => m_textBounds;
        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            var r = rectTransform.rect;
            float w = Plain.Length == 0 ? 0f : preferredWidth, h = Plain.Length == 0 ? 0f : preferredHeight;
            int a = (int)m_alignment;
            int horiz = a & 0xFF, vert = a >> 8;
            float cx = (horiz & 1) != 0 ? r.xMin + w / 2f : (horiz & 4) != 0 ? r.xMax - w / 2f : r.center.x;
            float cy = (vert & 1) != 0 ? r.yMax - h / 2f : (vert & 4) != 0 ? r.yMin + h / 2f : r.center.y;
            m_textBounds = new Bounds(new Vector3(cx, cy, 0f), new Vector3(w, h, 0f));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
