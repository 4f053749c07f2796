/*
 * Stand-in for UnityEngine.Events (UnityEvent with runtime and persistent listeners), UnityEngine.EventSystems
 * (pointer handlers) and UGUI (UnityEngine.UI widgets with Unity's event rules), plus the Canvas component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> persistent = new List<Delegate>(), runtime = new List<Delegate>();

        // Removes the listeners added by code; the scene's (persistent) ones stay, as in Unity.
        public void RemoveAllListeners() => runtime.Clear();

        protected void Add(Delegate d)
        {
            if (d != null) runtime.Add(d);
        }

        protected void Remove(Delegate d) => runtime.RemoveAll(x => x.Equals(d));

        protected void AddPersistent(Delegate d) => persistent.Add(d);

        /// <summary>
        /// Only persistent listeners aimed at a destroyed Object are skipped. A listener added with
        /// AddListener is still called after its target is destroyed, whereas Unity skips either
        /// kind when its target is a destroyed Object.
        /// </summary>
        protected Delegate[] Calls() => persistent.Where(d => !(d.Target is Object o) || o != null).Concat(runtime).ToArray();

        // A clone's persistent listeners aimed at objects inside the cloned hierarchy aim at their copies.
        internal UnityEventBase CloneFor(Dictionary<Object, Object> map)
        {
            var e = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            foreach (var d in persistent)
                e.persistent.Add(d.Target is Object o && map.TryGetValue(o, out var n) ? Delegate.CreateDelegate(d.GetType(), n, d.Method) : d);
            return e;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke()
        {
            foreach (UnityAction d in Calls()) d();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistent(call);
        public void AddPersistentListener(UnityAction call) => AddPersistent(call);

        public void Invoke(T0 arg0)
        {
            foreach (var d in Calls())
                if (d is UnityAction<T0> a) a(arg0);
                else ((UnityAction)d)();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        internal PointerEventData() { }
    }

    /// <summary>
    /// Empty here. Unity's EventTrigger keeps a list of triggers and passes each pointer and other
    /// event to the callbacks listed for it.
    /// </summary>
    public class EventTrigger : MonoBehaviour { }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// Does nothing here. Unity brings the layout and geometry of every canvas up to date at
        /// once.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public partial class Component
    {
        // A child part that a widget of an on-demand object needs (e.g. a scroll bar); none on strict objects.
        internal T Auto<T>(string path) where T : Component
        {
            if (go == null || !go.onDemand) return null;
            var g = transform.Make(path.Split('/')).go;
            return (T)(g.Get(typeof(T), false) ?? g.AddComponent(typeof(T)));
        }

        internal static string Quote(string s)
        {
            s = (s ?? "").Replace("\n", "\\n");
            return "\"" + (s.Length > 120 ? s.Substring(0, 117) + "..." : s) + "\"";
        }
    }
}

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        [SerializeField] ColorBlock m_Colors = new ColorBlock { normalColor = Color.white, disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1 };

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        /// <summary>
        /// The setter ignores its value, and the getter reads an Image on this same GameObject. In
        /// Unity the property gets and sets the target graphic, which can sit on another object.
        /// </summary>
        public Image image { get => GetComponent<Image>(); set { } }
        /// <summary>
        /// Only this component's own flag counts here. Unity also gives false when an enclosing
        /// CanvasGroup does not allow interaction.
        /// </summary>
        public bool IsInteractable() => m_Interactable;
        public virtual void Select() { }
        internal string Flag => m_Interactable ? "" : " (not interactable)";
        internal bool Clickable(PointerEventData e) => e.button == PointerEventData.InputButton.Left && isActiveAndEnabled && m_Interactable;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [SerializeField] UnityEvent m_OnClick = new UnityEvent();
        public UnityEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable(eventData)) m_OnClick.Invoke();
        }

        internal override string Describe() => "button" + Flag;
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [SerializeField] bool m_IsOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(value);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Clickable(eventData)) isOn = !isOn;
        }

        internal override string Describe() => "toggle=" + (m_IsOn ? "on" : "off") + Flag;
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_MinValue, m_MaxValue = 1, m_Value;
        [SerializeField] bool m_WholeNumbers;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, true); } }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.RoundToInt(v);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        internal override string Describe() => $"slider={m_Value} [{m_MinValue}..{m_MaxValue}]" + Flag;
    }

    public class Scrollbar : Selectable
    {
        [SerializeField] float m_Value, m_Size = 0.2f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        public float value { get => m_Value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float v, bool notify)
        {
            v = Mathf.Clamp01(v);
            if (m_Value == v) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }

        internal override string Describe() => $"scrollbar={m_Value}" + Flag;
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] Scrollbar m_VerticalScrollbar;
        [SerializeField] RectTransform m_Viewport, m_Content;
        [SerializeField] float m_Vertical;

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar == null ? m_VerticalScrollbar = Auto<Scrollbar>("Scrollbar Vertical") : m_VerticalScrollbar;
            set => m_VerticalScrollbar = value;
        }

        public RectTransform viewport { get => m_Viewport == null ? m_Viewport = Auto<RectTransform>("Viewport") : m_Viewport; set => m_Viewport = value; }
        public RectTransform content { get => m_Content == null ? m_Content = Auto<RectTransform>("Viewport/Content") : m_Content; set => m_Content = value; }

        /// <summary>
        /// There are no content bounds here: the position is a stored number in 0..1, copied to the
        /// vertical scrollbar when one exists. Unity derives it from where the content sits inside
        /// the viewport.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => verticalScrollbar != null ? verticalScrollbar.value : m_Vertical;
            set
            {
                m_Vertical = Mathf.Clamp01(value);
                if (verticalScrollbar != null) verticalScrollbar.value = m_Vertical;
            }
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] bool m_PreserveAspect;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        public Texture texture { get => m_Texture; set => m_Texture = value; }
        internal override string Describe() => m_Texture != null ? $"texture={m_Texture.width}x{m_Texture.height}" : null;
    }

    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public class VerticalLayoutGroup : UIBehaviour
    {
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public float spacing { get; set; }
    }

    public class RectMask2D : UIBehaviour { }

    // No layout engine here: rebuilding leaves the sizes as they are.
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
