/*
 * Stand-in for TextMeshPro: TMP_Text/TextMeshProUGUI with an approximate text measure, TMP_InputField and
 * TMP_Dropdown with TMP's event rules, and TMP_FontAsset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = "";
        [SerializeField] float m_fontSize = 36;
        [SerializeField] TMP_FontAsset m_fontAsset;

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TMP_FontAsset font { get => m_fontAsset; set => m_fontAsset = value; }
        public float preferredWidth => GetPreferredValues(m_text).x;
        public float preferredHeight => GetPreferredValues(m_text).y;

        // No glyphs here: half the font size a character (rich-text tags left out), 1.2 font sizes a line.
        public Vector2 GetPreferredValues(string text)
        {
            var lines = Regex.Replace(text ?? "", "<[^>]*>", "").Split('\n');
            return new Vector2(lines.Max(l => l.Length) * m_fontSize * 0.5f, lines.Length * m_fontSize * 1.2f);
        }

        /// <summary>
        /// Does nothing here. TextMesh Pro regenerates the text mesh at once, so text info that
        /// code reads afterwards is never rebuilt by this stub.
        /// </summary>
        public void ForceMeshUpdate() { }

        internal override string Describe() => "text=" + Quote(m_text);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        [SerializeField] string m_Text = "";
        [SerializeField] bool m_ReadOnly;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] Graphic m_Placeholder;
        [SerializeField] TMP_Text m_TextComponent;

        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();
        public UnityEvent<string> onSelect = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        public ContentType contentType { get => m_ContentType; set => m_ContentType = value; }
        public bool isFocused { get; private set; }

        public Graphic placeholder
        {
            get => m_Placeholder == null ? m_Placeholder = Auto<TextMeshProUGUI>("Text Area/Placeholder") : m_Placeholder;
            set => m_Placeholder = value;
        }

        public TMP_Text textComponent
        {
            get => m_TextComponent == null ? m_TextComponent = Auto<TextMeshProUGUI>("Text Area/Text") : m_TextComponent;
            set => m_TextComponent = value;
        }

        void SetText(string value, bool notify)
        {
            value = value ?? "";
            if (m_Text == value) return;
            m_Text = value;
            if (notify) onValueChanged.Invoke(value);
        }

        public override void Select()
        {
            isFocused = true;
            onSelect.Invoke(m_Text);
        }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
        public void ForceLabelUpdate() { }
        /// <summary>
        /// Ignored here. TextMesh Pro moves the caret to the end of the text, and with shift set it
        /// extends the selection there instead.
        /// </summary>
        public void MoveTextEnd(bool shift) { }

        internal override string Describe() => "input=" + Quote(m_Text) + (m_ReadOnly ? " (read-only)" : "") + Flag;
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField] string m_Text;
            [SerializeField] Sprite m_Image;
            public OptionData() { }
            public OptionData(string text) { m_Text = text; }
            public string text { get => m_Text; set => m_Text = value; }
            public Sprite image { get => m_Image; set => m_Image = value; }
        }

        [SerializeField] List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] int m_Value;
        [SerializeField] TMP_Text m_CaptionText;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }
        public TMP_Text captionText { get => m_CaptionText; set => m_CaptionText = value; }
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int v, bool notify)
        {
            if (v == m_Value || m_Options.Count == 0) return;
            m_Value = Mathf.Clamp(v, 0, m_Options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(m_Value);
        }

        public void AddOptions(List<string> options) => AddOptions(options.Select(o => new OptionData(o)).ToList());

        public void AddOptions(List<OptionData> options)
        {
            m_Options.AddRange(options);
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText != null) m_CaptionText.text = m_Options.Count > 0 ? m_Options[Mathf.Clamp(m_Value, 0, m_Options.Count - 1)].text : "";
        }

        internal override string Describe() => $"dropdown={m_Value} [{string.Join("|", m_Options.Select(o => o.text))}]" + Flag;
    }
}
