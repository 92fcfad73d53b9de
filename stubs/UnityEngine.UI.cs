// Stand-in for the engine's UI and event system (UnityEngine.UI, UnityEngine.EventSystems):
// graphics, buttons, layout groups, scroll views and pointer events, with no drawing.
// Graphics keep their settings; marking a graphic's vertices dirty rebuilds its mesh at once into
// a VertexHelper (OnPopulateMesh runs, nothing is drawn). Layout components only hold their
// settings (no layout pass). Input is driven by the host: it calls the handler interfaces with a
// PointerEventData (e.g. Button.OnPointerClick fires onClick).
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        private readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        // Cameras of the canvases under the pointer; null for screen-space overlay canvases.
        public Camera pressEventCamera { get; set; }
        public Camera enterEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    // The current event system (the last one enabled); nothing is selected here.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => null;

        protected override void OnEnable() { base.OnEnable(); current = this; }
        protected override void OnDisable()
        {
            if (current == this) current = null;
            base.OnDisable();
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.EventSystems;

    // Holds the vertices and triangles a graphic builds in OnPopulateMesh.
    public class VertexHelper
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();
        public int currentVertCount => m_Vertices.Count;
        public void Clear() { m_Vertices.Clear(); m_Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) =>
            AddVert(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) });
        public void AddVert(UIVertex v) => m_Vertices.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0;
    }

    public abstract class Graphic : UIBehaviour
    {
        protected static Texture2D s_WhiteTexture => Texture2D.whiteTexture;
        private VertexHelper m_Geometry = new VertexHelper();
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set { if (m_Color != value) { m_Color = value; SetVerticesDirty(); } } }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Texture mainTexture => s_WhiteTexture;
        public RectTransform rectTransform => transform as RectTransform;

        protected override void OnEnable() { base.OnEnable(); SetVerticesDirty(); }

        // Instantiate copies components member-wise; a clone builds its own mesh.
        internal override void ResetEngineState() { base.ResetEngineState(); m_Geometry = new VertexHelper(); }

        // No canvas rebuild loop here: an active graphic regenerates its mesh right away.
        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_Geometry.Clear();
            OnPopulateMesh(m_Geometry);
        }

        // Default mesh: one quad covering the rect, in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            Rect r = rt ? rt.rect : default;
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>
    /// This class keeps Graphic's plain quad, so the sprite, type, preserveAspect and fill settings
    /// never shape the mesh or its UVs, unlike the engine's Image, which builds sliced, tiled and
    /// filled meshes from the sprite. Setting type, preserveAspect, fillMethod, fillOrigin or
    /// pixelsPerUnitMultiplier rebuilds nothing here, while the engine marks the vertices dirty
    /// when one of them changes.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Radial360 = 4 }
        public enum Origin360 { Bottom, Top = 2 }

        private Sprite m_Sprite;
        private float m_FillAmount = 1f;
        private float m_PixelsPerUnitMultiplier = 1f;

        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetVerticesDirty(); } } }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        /// <summary>
        /// The mesh is rebuilt on every set, even when the clamped value is unchanged, while the
        /// engine rebuilds only when the value actually changes.
        /// </summary>
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public int fillOrigin { get; set; }
        public float pixelsPerUnitMultiplier { get => m_PixelsPerUnitMultiplier; set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value); }
        public override Texture mainTexture => m_Sprite ? m_Sprite.texture : s_WhiteTexture;
    }

    /// <summary>
    /// This class keeps Graphic's plain quad with UVs from 0 to 1, so uvRect only triggers a
    /// rebuild and never changes the UVs, unlike the engine's RawImage, which maps uvRect onto the
    /// quad.
    /// </summary>
    public class RawImage : MaskableGraphic
    {
        private Texture m_Texture;
        private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);
        public Texture texture { get => m_Texture; set { if (m_Texture != value) { m_Texture = value; SetVerticesDirty(); } } }
        public Rect uvRect { get => m_UVRect; set { if (m_UVRect != value) { m_UVRect = value; SetVerticesDirty(); } } }
        public override Texture mainTexture => m_Texture ? m_Texture : s_WhiteTexture;
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class RectMask2D : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }
        private bool m_Interactable = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public virtual bool IsInteractable() => m_Interactable;
    }

    // A left click on an active, interactable button invokes onClick.
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        // A clone gets its own event, starting with the original's listeners.
        internal override void ResetEngineState()
        {
            base.ResetEngineState();
            var copy = new ButtonClickedEvent();
            copy.CopyListenersFrom(m_OnClick);
            m_OnClick = copy;
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Scrollbar : Selectable { }

    // Scrolls its content by moving content.anchoredPosition. Without a layout pass the scroll
    // range is taken from the content and viewport sizes, with the content pinned to the viewport's
    // top-left at anchoredPosition 0 (y grows downward through the content, x goes negative).
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Nothing in this stub moves the content by velocity, so a drag is never followed by
        /// inertia. The engine's ScrollRect keeps scrolling with decaying velocity after a drag
        /// when inertia is on.
        /// </summary>
        public Vector2 velocity { get; set; }

        private Vector2 m_PointerStart;
        private Vector2 m_ContentStart;
        private bool m_Dragging;

        protected RectTransform viewRect => viewport ? viewport : transform as RectTransform;

        private Vector2 Range()
        {
            if (!content) return Vector2.zero;
            RectTransform view = viewRect;
            Vector2 viewSize = view ? view.rect.size : Vector2.zero;
            return new Vector2(Mathf.Max(0f, content.rect.width - viewSize.x), Mathf.Max(0f, content.rect.height - viewSize.y));
        }

        public float horizontalNormalizedPosition
        {
            get { float r = Range().x; return r <= 0f ? 0f : -content.anchoredPosition.x / r; }
            set => SetNormalizedPosition(value, 0);
        }

        public float verticalNormalizedPosition
        {
            get { float r = Range().y; return r <= 0f ? 1f : 1f - content.anchoredPosition.y / r; }
            set => SetNormalizedPosition(value, 1);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (!content) return;
            Vector2 range = Range();
            Vector2 p = content.anchoredPosition;
            if (axis == 0) p.x = -Mathf.Clamp01(value) * range.x;
            else p.y = (1f - Mathf.Clamp01(value)) * range.y;
            SetContentAnchoredPosition(p);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            // Elastic is clamped as hard as Clamped here, so content never overshoots and springs
            // back. The engine lets elastic content move past its bounds while dragging and eases
            // it back afterwards, and it does not clamp scroll-wheel moves for Elastic.
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 range = Range();
                position.x = Mathf.Clamp(position.x, -range.x, 0f);
                position.y = Mathf.Clamp(position.y, 0f, range.y);
            }
            if (position != content.anchoredPosition) content.anchoredPosition = position;
        }

        public virtual void StopMovement() => velocity = Vector2.zero;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !content) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f; // wheel down (negative y) moves the content up, showing what lies below
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            SetContentAnchoredPosition(content.anchoredPosition + delta * scrollSensitivity);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !content) return;
            m_PointerStart = eventData.position;
            m_ContentStart = content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || !content) return;
            SetContentAnchoredPosition(m_ContentStart + (eventData.position - m_PointerStart));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        protected override void OnDisable() { m_Dragging = false; velocity = Vector2.zero; base.OnDisable(); }

        internal override void ResetEngineState() { base.ResetEngineState(); m_Dragging = false; }
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        internal override void ResetEngineState()
        {
            base.ResetEngineState();
            if (padding != null) padding = new RectOffset(padding.left, padding.right, padding.top, padding.bottom);
        }
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount }
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        private int m_ConstraintCount = 2;
        public int constraintCount { get => m_ConstraintCount; set => m_ConstraintCount = Mathf.Max(1, value); }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    // No layout pass exists in the stand-in; a forced rebuild changes nothing.
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
