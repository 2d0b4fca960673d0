// Stands in for TMPro.TextMeshProUGUI: the UI text component.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text { }
}
