// Stands in for UnityEngine.UI.Scrollbar: keeps its value and size.
namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        public float value { get; set; }
        public float size { get; set; }
    }
}
