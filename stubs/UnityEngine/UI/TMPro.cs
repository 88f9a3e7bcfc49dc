// Stand-in for TextMeshPro's UI components (TMPro): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get => m_fontSize; set => m_fontSize = value; }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => m_textAlignment = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        static TMP_InputField focused;
        /// <summary>The field being edited, if any.</summary>
        internal static TMP_InputField Focused => focused;

        [SerializeField] private string m_Text = "";
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit = new UnityEvent<string>();

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; Show(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; Show(); } }
        public bool isFocused => focused == this;

        /// <summary>Setting it shows it in textComponent (the placeholder only while empty) and raises onValueChanged when it changes.</summary>
        public string text
        {
            get => m_Text;
            set { value ??= ""; if (m_Text == value) return; m_Text = value; Show(); onValueChanged.Invoke(value); }
        }

        void Show()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }

        protected override void OnEnable() => Show();
        protected override void OnDisable() => DeactivateInputField();

        /// <summary>Starts editing when active and interactable; a field being edited stops (its onEndEdit).</summary>
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || focused == this) return;
            if (focused != null) focused.DeactivateInputField();
            focused = this;
        }

        /// <summary>Ends editing (onEndEdit with the text) when it is being edited.</summary>
        public void DeactivateInputField()
        {
            if (focused != this) return;
            focused = null;
            onEndEdit.Invoke(m_Text);
        }

        public override void Select() => ActivateInputField();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        /// <summary>Host hook: the user focuses the field and types <paramref name="value"/> (when active and interactable).</summary>
        public void HostType(string value)
        {
            ActivateInputField();
            if (isFocused) text = value;
        }

        /// <summary>Host hook: Enter in the field (when active and interactable): focus leaves, then onSubmit and onEndEdit with the text.</summary>
        public void HostSubmit()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (focused == this) focused = null;
            onSubmit.Invoke(m_Text);
            onEndEdit.Invoke(m_Text);
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        [SerializeField] private TMP_Text m_CaptionText;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public List<OptionData> options { get => m_Options; set => m_Options = value ?? new List<OptionData>(); }

        /// <summary>The text that shows the selected option; kept up to date as the value or the options change.</summary>
        public TMP_Text captionText { get => m_CaptionText; set { m_CaptionText = value; RefreshShownValue(); } }
        public void RefreshShownValue() { if (m_CaptionText != null) m_CaptionText.text = m_Value < m_Options.Count ? m_Options[m_Value].text : ""; }

        /// <summary>The selected option's index, clamped to the options; onValueChanged is raised when it changes.</summary>
        public int value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int v, bool notify)
        {
            v = Math.Clamp(v, 0, Math.Max(0, m_Options.Count - 1));
            if (m_Value == v) return;
            m_Value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }

        public void ClearOptions() { m_Options.Clear(); m_Value = 0; RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var o in options) m_Options.Add(new OptionData(o)); RefreshShownValue(); }
    }
}
