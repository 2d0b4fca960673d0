// Stands in for TMPro.TMP_FontAsset: a font with its material.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        public UnityEngine.Material material { get; set; }
    }
}
