// Stands in for UnityEngine.MaterialPropertyBlock: keeps colour values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _colors.Clear();
            if (other != null) foreach (var pair in other._colors) _colors[pair.Key] = pair.Value;
        }
    }
}
