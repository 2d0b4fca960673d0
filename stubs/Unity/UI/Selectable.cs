// Stands in for UnityEngine.UI.Selectable: keeps whether it is interactable, its target graphic and its tint colours.
namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }
}
