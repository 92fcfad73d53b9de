// Stand-in for the engine's transforms (UnityEngine.Transform, RectTransform, RectTransformUtility):
// the parent/child hierarchy with local position/rotation/scale, and UI rectangles computed from
// anchors, pivot and sizeDelta relative to the parent rectangle, like the engine's layout math.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        internal virtual void CopyTo(Transform t)
        {
            t.m_localPosition = m_localPosition; t.m_localRotation = m_localRotation; t.m_localScale = m_localScale;
        }

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

        public Vector3 position
        {
            get => m_parent != null ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        /// <summary>
        /// Scales are multiplied axis by axis, and rotation is ignored, so under a rotated,
        /// non-uniformly scaled parent this can differ from the engine's lossyScale, which is taken
        /// from the full world matrix.
        /// </summary>
        public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = m_localRotation * Vector3.Scale(p, m_localScale) + localPosition;
            return m_parent != null ? m_parent.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (m_parent != null ? m_parent.InverseTransformPoint(p) : p) - localPosition;
            v = Quaternion.Inverse(m_localRotation) * v;
            return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);

        // ---- hierarchy
        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == (object)m_parent) return;
            for (Transform t = p; t != null; t = t.m_parent) if (t == (object)this) throw new InvalidOperationException("Cannot parent a transform under itself.");
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                rotation = rot; position = pos;
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) EngineLoop.ActivateTree(gameObject, false);
            else if (wasActive && !nowActive) EngineLoop.DeactivateTree(gameObject);
        }
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in current.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }
        /// <summary>
        /// A transform with no parent gives 0 here, while the engine returns its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            // Without a parent this returns and leaves the order unchanged, while the engine
            // reorders the transform among the scene's root objects.
            if (m_parent == null) return;
            var list = m_parent.m_children; list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_anchoredPosition, m_sizeDelta = new Vector2(100f, 100f);

        internal override void CopyTo(Transform t)
        {
            base.CopyTo(t);
            if (t is RectTransform r)
            {
                r.m_anchorMin = m_anchorMin; r.m_anchorMax = m_anchorMax; r.m_pivot = m_pivot;
                r.m_anchoredPosition = m_anchoredPosition; r.m_sizeDelta = m_sizeDelta;
            }
        }

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        // The parent rectangle in the parent's local space: the parent RectTransform's rect, or an empty
        // rectangle at the origin otherwise.
        Rect ParentRect() => m_parent is RectTransform pr ? pr.rect : new Rect(0f, 0f, 0f, 0f);
        // A canvas that is not inside another rectangle spans the screen.
        bool IsScreenRoot => !(m_parent is RectTransform) && __gameObject != null && __gameObject.GetComponent<Canvas>() != null;

        public Rect rect
        {
            get
            {
                Vector2 size = IsScreenRoot ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(ParentRect().size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreenRoot)
                {
                    var screen = new Vector3(Screen.width * m_pivot.x, Screen.height * m_pivot.y, 0f);
                    return m_parent != null ? m_parent.InverseTransformPoint(screen) : screen;
                }
                Rect p = ParentRect();
                Vector2 anchorMinPos = p.position + Vector2.Scale(p.size, m_anchorMin);
                Vector2 anchorMaxPos = p.position + Vector2.Scale(p.size, m_anchorMax);
                Vector2 reference = anchorMinPos + Vector2.Scale(anchorMaxPos - anchorMinPos, m_pivot);
                Vector2 v = reference + m_anchoredPosition;
                return new Vector3(v.x, v.y, m_localPosition.z);
            }
            set
            {
                Vector3 current = localPosition;
                m_anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
                m_localPosition.z = value.z;
            }
        }

        /// <summary>
        /// This method is private in this stub, while the engine's RectTransform exposes
        /// GetLocalCorners publicly.
        /// </summary>
        void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect().size;
            Vector2 sd = m_sizeDelta;
            sd[i] = size - parentSize[i] * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = sd;
        }
    }

    public static class RectTransformUtility
    {
        // UI world space is screen pixels here (overlay canvases), so the camera is not needed.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (!rect) return false;
            return rect.rect.Contains((Vector2)rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f)));
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!rect) return false;
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }
    }
}
