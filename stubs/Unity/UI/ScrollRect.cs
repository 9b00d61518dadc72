// Part of the Unity engine stand-in for BrasaVia: UnityEngine.UI.ScrollRect and Scrollbar.
// No dragging or inertia. The normalized position follows the content's place in the viewport when the content is
// larger than the viewport, and is simply kept otherwise (nothing is laid out). onValueChanged is raised in LateUpdate,
// as in Unity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        [NonSerialized] private Vector2 m_Kept = new Vector2(0f, 1f);
        [NonSerialized] private Vector2 m_PrevPosition;
        [NonSerialized] private bool m_HasPrev;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        /// <summary>
        /// Only stores the reference; Unity's setter also subscribes to the scrollbar's
        /// onValueChanged, while here the bar is never moved or read.
        /// </summary>
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public Vector2 normalizedPosition
        {
            get => new Vector2(GetNormalized(0), GetNormalized(1));
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        private RectTransform ViewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // The view rectangle and the content's bounds, both in the view's local space.
        private bool GetBounds(out Vector2 viewMin, out Vector2 viewSize, out Vector2 contentMin, out Vector2 contentSize)
        {
            viewMin = viewSize = contentMin = contentSize = Vector2.zero;
            RectTransform view = ViewRect;
            if (m_Content == null || view == null) return false;
            Rect vr = view.rect;
            viewMin = vr.position; viewSize = vr.size;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            foreach (var c in corners)
            {
                Vector3 p = view.InverseTransformPoint(c);
                min = new Vector2(Mathf.Min(min.x, p.x), Mathf.Min(min.y, p.y));
                max = new Vector2(Mathf.Max(max.x, p.x), Mathf.Max(max.y, p.y));
            }
            contentMin = min; contentSize = max - min;
            return true;
        }

        private static float Axis(Vector2 v, int axis) => axis == 0 ? v.x : v.y;

        private float GetNormalized(int axis)
        {
            if (GetBounds(out var viewMin, out var viewSize, out var contentMin, out var contentSize)
                && Axis(contentSize, axis) > Axis(viewSize, axis))
                return (Axis(viewMin, axis) - Axis(contentMin, axis)) / (Axis(contentSize, axis) - Axis(viewSize, axis));
            // Unity returns 0 or 1 here, depending on whether the view's lower edge lies past the
            // content's, not a kept value.
            return Axis(m_Kept, axis);
        }

        private void SetNormalized(float value, int axis)
        {
            if (axis == 0) m_Kept.x = value; else m_Kept.y = value;
            if (!GetBounds(out var viewMin, out var viewSize, out var contentMin, out var contentSize)) return;
            float hidden = Axis(contentSize, axis) - Axis(viewSize, axis);
            if (hidden <= 0f) return;
            float delta = Axis(viewMin, axis) - value * hidden - Axis(contentMin, axis);
            Vector3 lp = m_Content.localPosition;
            if (axis == 0) lp.x += delta; else lp.y += delta;
            m_Content.localPosition = lp;
        }

        protected virtual void LateUpdate()
        {
            Vector2 now = normalizedPosition;
            if (m_HasPrev && now != m_PrevPosition) m_OnValueChanged.Invoke(now);
            m_PrevPosition = now;
            m_HasPrev = true;
        }
    }

    /// <summary>
    /// Empty: Unity's Scrollbar members, such as value or size, do not exist here.
    /// </summary>
    public class Scrollbar : Selectable { }
}
