// Stand-in for Unity's uGUI event system (UnityEngine.EventSystems): see the README.md at the repository root.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components (adding one turns the Transform into a RectTransform).</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public enum EventTriggerType { PointerDown = 2, PointerUp = 3 }

    /// <summary>Passes the pointer events it receives to the callbacks of its entries with that eventID.</summary>
    public class EventTrigger : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerDown;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] List<Entry> m_Delegates;
        public List<Entry> triggers { get => m_Delegates ??= new List<Entry>(); set => m_Delegates = value; }

        void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (var e in triggers.ToArray())
                if (e.eventID == id) e.callback?.Invoke(data);
        }

        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();
        /// <summary>The most recently enabled EventSystem that is still enabled.</summary>
        public static EventSystem current => enabledSystems.LastOrDefault(e => e != null);

        protected override void OnEnable() { enabledSystems.Remove(this); enabledSystems.Add(this); }
        protected override void OnDisable() => enabledSystems.Remove(this);

        /// <summary>Every enabled raycast-target Graphic under an enabled Canvas whose screen rect holds the
        /// position, topmost first: higher sortingOrder (of the root canvas, or of a nested one with overrideSorting) first, then later in draw (hierarchy) order.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(int order, int index, GameObject go)>();
            var objects = UIWalk.ActiveObjects();
            var corners = new Vector3[4];
            for (int i = 0; i < objects.Count; i++)
                foreach (var g in objects[i].GetComponents<Graphic>())
                {
                    if (!g.isActiveAndEnabled || !g.raycastTarget || !(g.transform is RectTransform rt)) continue;
                    Canvas root = null, sorting = null; bool blocked = false;
                    for (var t = g.transform; t != null && !blocked; t = t.parent)
                    {
                        var c = t.GetComponent<Canvas>();
                        if (c != null) { root = c; blocked = !c.enabled; if (sorting == null && c.overrideSorting) sorting = c; }
                        var cg = t.GetComponent<CanvasGroup>();
                        if (cg != null && cg.enabled && !cg.blocksRaycasts) blocked = true;
                    }
                    if (root == null || blocked) continue;
                    rt.GetWorldCorners(corners);
                    Vector2 p = eventData.position, a = corners[0], b = corners[2];
                    if (p.x >= Mathf.Min(a.x, b.x) && p.x <= Mathf.Max(a.x, b.x) && p.y >= Mathf.Min(a.y, b.y) && p.y <= Mathf.Max(a.y, b.y))
                        hits.Add(((sorting ?? root).sortingOrder, i, g.gameObject));
                }
            foreach (var h in hits.OrderByDescending(h => h.order).ThenByDescending(h => h.index))
                raycastResults.Add(new RaycastResult { gameObject = h.go });
        }
    }

    internal static class UIWalk
    {
        /// <summary>Active scene objects in hierarchy (draw) order: roots in order, depth first.</summary>
        internal static List<GameObject> ActiveObjects()
        {
            var list = new List<GameObject>();
            foreach (var r in EngineHost.Roots()) Add(r.transform, list);
            return list;
        }

        static void Add(Transform t, List<GameObject> list)
        {
            if (!t.gameObject.activeSelf) return;
            list.Add(t.gameObject);
            for (int i = 0; i < t.childCount; i++) Add(t.GetChild(i), list);
        }
    }

    /// <summary>Host hook: user pointer clicks.</summary>
    public static class UIHost
    {
        /// <summary>Sends a pointer click to every enabled IPointerClickHandler on the nearest object from
        /// <paramref name="go"/> upward that has one, when go is active. As a press elsewhere does, it first ends
        /// the editing of a focused input field that go is not part of. False when go is inactive or no
        /// handler was found.</summary>
        public static bool Click(GameObject go, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            if (go == null || !go.activeInHierarchy) return false;
            var focused = TMP_InputField.Focused;
            if (focused != null && !go.transform.IsChildOf(focused.transform)) focused.DeactivateInputField();
            for (var t = go.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<IPointerClickHandler>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
                if (handlers.Length == 0) continue;
                var data = new PointerEventData(EventSystem.current) { button = button, position = Centre(go) };
                foreach (var h in handlers)
                {
                    try { h.OnPointerClick(data); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                return true;
            }
            return false;
        }

        /// <summary>Sends a pointer down (or up) to every enabled IPointerDownHandler (IPointerUpHandler) on the
        /// nearest object from <paramref name="go"/> upward that has one, when go is active.</summary>
        public static bool Press(GameObject go, bool down)
        {
            if (go == null || !go.activeInHierarchy) return false;
            for (var t = go.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<IEventSystemHandler>()
                    .Where(h => (down ? h is IPointerDownHandler : h is IPointerUpHandler) && (!(h is Behaviour b) || b.isActiveAndEnabled)).ToArray();
                if (handlers.Length == 0) continue;
                var data = new PointerEventData(EventSystem.current) { position = Centre(go) };
                foreach (var h in handlers)
                {
                    try { if (down) ((IPointerDownHandler)h).OnPointerDown(data); else ((IPointerUpHandler)h).OnPointerUp(data); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                return true;
            }
            return false;
        }

        static Vector2 Centre(GameObject go)
        {
            if (!(go.transform is RectTransform rt)) return InputSystem.Mouse.current.position.ReadValue();
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2, (c[0].y + c[2].y) / 2);
        }
    }
}
