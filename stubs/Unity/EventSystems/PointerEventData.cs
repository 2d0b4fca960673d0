// Stands in for UnityEngine.EventSystems.PointerEventData: a pointer event with its button, position and drag state.
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public bool dragging { get; set; }
        public Camera pressEventCamera { get; set; }
    }
}
