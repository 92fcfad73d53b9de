// Stand-in for the engine's UI and event system (UnityEngine.UI, UnityEngine.EventSystems):
// graphics, buttons, layout groups, scroll views and pointer events, with no drawing.
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class PointerEventData { }
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { }
    public interface IPointerExitHandler : IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { }
    public interface IDragHandler : IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { }
    public interface IEndDragHandler : IEventSystemHandler { }
    public interface IScrollHandler : IEventSystemHandler { }
}
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.EventSystems.UIBehaviour { }
    public class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }
    public class RawImage : MaskableGraphic { }
    public class Selectable : UnityEngine.EventSystems.UIBehaviour { }
    public class Button : Selectable { }
    public class ScrollRect : UnityEngine.EventSystems.UIBehaviour { }
    public class VertexHelper { }
    public class LayoutElement : UnityEngine.EventSystems.UIBehaviour { }
    public class LayoutGroup : UnityEngine.EventSystems.UIBehaviour { }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
}
