// Stands in for the UnityEngine.EventSystems pointer, drag and drop handler interfaces.
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Unlike Unity's, these interfaces do not extend IEventSystemHandler.
    /// </summary>
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler { void OnDrop(PointerEventData eventData); }
}
