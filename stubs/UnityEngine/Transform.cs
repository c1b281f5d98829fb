// Stand-in for UnityEngine's Transform and RectTransform (the engine is not available here):
// a real parent/child hierarchy with sibling order, local/world position, rotation and scale,
// and the RectTransform anchor data with the rect computed from the parent's rect (layout: see UI.cs).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Vector3 m_localPosition;
        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal virtual void CopyLocalFrom(Transform other)
        {
            m_localPosition = other.m_localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
        }

        // ---- hierarchy ----
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            for (var t = p; t != null; t = t.m_parent)
                if (t == this) { Debug.LogError("Cannot parent a transform to itself or its child"); return; }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            DetachFromParent();
            if (p != null) AttachToParent(p);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = m_parent != null ? m_parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            gameObject?.RefreshActivation();
            if (this is RectTransform rt) rt.DimensionsChanged();
        }

        internal void AttachToParent(Transform p) { m_parent = p; p.m_children.Add(this); }
        internal void DetachFromParent()
        {
            m_parent?.m_children.Remove(this);
            m_parent = null;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }

        public void SetSiblingIndex(int index)
        {
            // A root transform keeps its place here, unlike Unity, where this reorders the scene's
            // root objects.
            if (m_parent == null) return;
            var list = m_parent.m_children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.m_children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        // ---- world space ----
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        /// <summary>
        /// Multiplies scales per axis and ignores parent rotations, so under a rotated, unevenly
        /// scaled parent this, and TransformPoint built on it, can differ from Unity's results.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchorMin { get => m_anchorMin; set { if (m_anchorMin != value) { m_anchorMin = value; DimensionsChanged(); } } }
        public Vector2 anchorMax { get => m_anchorMax; set { if (m_anchorMax != value) { m_anchorMax = value; DimensionsChanged(); } } }
        public Vector2 sizeDelta { get => m_sizeDelta; set { if (m_sizeDelta != value) { m_sizeDelta = value; DimensionsChanged(); } } }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // Sends OnRectTransformDimensionsChange to the active behaviours here and below (their rects follow this one).
        internal void DimensionsChanged()
        {
            if (gameObject == null || !gameObject.activeInHierarchy) return;
            foreach (var c in gameObject.m_components.ToArray())
                if (c is Behaviour b && b.isActiveAndEnabled) Messages.Send(b, "OnRectTransformDimensionsChange");
            foreach (var child in m_children.ToArray())
                if (child is RectTransform rc) rc.DimensionsChanged();
        }

        internal override void CopyLocalFrom(Transform other)
        {
            base.CopyLocalFrom(other);
            if (other is RectTransform r)
            {
                m_anchorMin = r.m_anchorMin; m_anchorMax = r.m_anchorMax; anchoredPosition = r.anchoredPosition;
                m_sizeDelta = r.m_sizeDelta; pivot = r.pivot;
            }
        }

        // The pivot's place in the parent's rect: the anchor point (anchors blended by the pivot) plus anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                var a = AnchorReference();
                return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, m_localPosition.z);
            }
            set
            {
                var a = AnchorReference();
                anchoredPosition = new Vector2(value.x - a.x, value.y - a.y);
                m_localPosition = new Vector3(0f, 0f, value.z);
            }
        }
        private Vector2 AnchorReference()
        {
            if (!(m_parent is RectTransform pr)) return Vector2.zero;
            var r = pr.rect;
            float tx = Mathf.LerpUnclamped(anchorMin.x, anchorMax.x, pivot.x), ty = Mathf.LerpUnclamped(anchorMin.y, anchorMax.y, pivot.y);
            return new Vector2(r.x + r.width * tx, r.y + r.height * ty);
        }

        private Vector2 ParentSize() => m_parent is RectTransform pr ? pr.rect.size : Vector2.zero;
        // A root canvas covers the screen.
        private bool IsScreenCanvas => !(m_parent is RectTransform) && gameObject != null && gameObject.GetComponent<Canvas>() != null;

        public Rect rect
        {
            get
            {
                Vector2 size = IsScreenCanvas ? new Vector2(Screen.width, Screen.height)
                    : sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize());
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var sd = sizeDelta;
            sd[i] = size - ParentSize()[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax);
            c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin);
            for (int i = 0; i < 4; i++) c[i] = TransformPoint(c[i]);
        }
    }
}
