// Part of the Unity engine stand-in for BrasaVia: TextMesh Pro text — TMP_Text, TextMeshProUGUI, TextMeshPro and their enums.
// The components keep their text and settings and draw nothing.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }
    [Flags] public enum FontStyles { Normal = 0 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_enableWordWrapping = true;
        [SerializeField] private bool m_isRichText = true;
        [SerializeField] private int m_maxVisibleCharacters = 99999;

        public string text { get => m_text; set => m_text = value; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public FontStyles fontStyle { get => m_fontStyle; set => m_fontStyle = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
        public TextOverflowModes overflowMode { get => m_overflowMode; set => m_overflowMode = value; }
        public bool enableWordWrapping { get => m_enableWordWrapping; set => m_enableWordWrapping = value; }
        public bool richText { get => m_isRichText; set => m_isRichText = value; }
        public int maxVisibleCharacters { get => m_maxVisibleCharacters; set => m_maxVisibleCharacters = value; }

        /// <summary>An estimate: the longest line, rich-text tags left out, at half the font size per character.</summary>
        public float preferredWidth
        {
            get
            {
                if (string.IsNullOrEmpty(m_text)) return 0f;
                string plain = m_isRichText ? System.Text.RegularExpressions.Regex.Replace(m_text, "<[^>]*>", "") : m_text;
                int longest = 0;
                foreach (var line in plain.Split('\n')) longest = Math.Max(longest, line.Length);
                return longest * m_fontSize * 0.5f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>The 3-D text component.</summary>
    public class TextMeshPro : TMP_Text { }
}
