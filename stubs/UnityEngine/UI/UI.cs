// Stand-in for Unity's uGUI (UnityEngine.UI): see the README.md at the repository root.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }

        /// <summary>False when not interactable or when an enabled CanvasGroup on it or a parent is not interactable.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && !g.interactable) return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Select makes this the EventSystem's
        /// selected object.
        /// </summary>
        public virtual void Select() { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public UnityEvent onClick = new UnityEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] private bool m_IsOn;
        [SerializeField] private ToggleGroup m_Group;
        /// <summary>
        /// Nothing in this stub reads graphic, unlike Unity's Toggle, which fades it in or out as
        /// isOn changes.
        /// </summary>
        public Graphic graphic;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public ToggleGroup group
        {
            get => m_Group;
            set { if (m_Group != null) m_Group.toggles.Remove(this); m_Group = value; Register(); }
        }

        void Register() { if (m_Group != null && isActiveAndEnabled && !m_Group.toggles.Contains(this)) m_Group.toggles.Add(this); }
        protected override void OnEnable() => Register();
        protected override void OnDisable() { if (m_Group != null) m_Group.toggles.Remove(this); }

        bool GroupActive => m_Group != null && m_Group.isActiveAndEnabled;

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (value && GroupActive)
                foreach (var t in m_Group.toggles.ToArray())
                    if (t != this && t != null) t.Set(false, notify);
            if (notify) onValueChanged.Invoke(value);
        }

        /// <summary>Flips isOn when active and interactable; the on toggle of a group without allowSwitchOff stays on.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            if (m_IsOn && GroupActive && !m_Group.allowSwitchOff) return;
            isOn = !m_IsOn;
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;
        internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }
    }

    public class Slider : Selectable
    {
        [SerializeField] private float m_Value;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        /// <summary>Clamped to 0..1; onValueChanged is raised when it changes.</summary>
        public float value
        {
            get => m_Value;
            set { value = Mathf.Clamp01(value); if (m_Value == value) return; m_Value = value; onValueChanged.Invoke(value); }
        }
    }

    /// <summary>
    /// Both are empty in this stub. In Unity, CanvasScaler sizes the canvas for the screen and
    /// GraphicRaycaster finds the graphics under a pointer.
    /// </summary>
    public class CanvasScaler : UIBehaviour { }
    public class GraphicRaycaster : UIBehaviour { }
    /// <summary>
    /// Empty in this stub, with none of the padding, spacing or child alignment settings of Unity's
    /// VerticalLayoutGroup. LayoutHost.Run stacks the children without any of them.
    /// </summary>
    public class VerticalLayoutGroup : UIBehaviour { }

    /// <summary>Engine hook: the UI layout phase of a frame.</summary>
    public static class LayoutHost
    {
        /// <summary>Stacks the active RectTransform children of every active VerticalLayoutGroup top down from the
        /// group's top edge, each by its own height; horizontal placement is left as it is.</summary>
        public static void Run()
        {
            foreach (var go in UIWalk.ActiveObjects())
            {
                var g = go.GetComponent<VerticalLayoutGroup>();
                if (g == null || !g.isActiveAndEnabled || !(go.transform is RectTransform p)) continue;
                float y = 0;
                for (int i = 0; i < p.childCount; i++)
                {
                    if (!(p.GetChild(i) is RectTransform c) || !c.gameObject.activeSelf) continue;
                    float h = c.rect.height;
                    c.anchorMin = new Vector2(c.anchorMin.x, 1);
                    c.anchorMax = new Vector2(c.anchorMax.x, 1);
                    c.sizeDelta = new Vector2(c.sizeDelta.x, h);
                    c.anchoredPosition = new Vector2(c.anchoredPosition.x, -(y + (1 - c.pivot.y) * h));
                    y += h;
                }
            }
        }
    }
}
