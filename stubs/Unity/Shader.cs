// Stands in for UnityEngine.Shader: a shader found by name among loaded ones, property ids and global values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Global colours and vectors live in dictionaries keyed by PropertyToID's ids, which count up
    /// from 1 as names are first asked for.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Color> _globalColors = new Dictionary<int, Color>();
        static readonly Dictionary<int, Vector4> _globalVectors = new Dictionary<int, Vector4>();

        public static Shader Find(string name) => Engine.Find<Shader>(true).FirstOrDefault(s => s.name == name);

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }

        public static Color GetGlobalColor(int nameID) => _globalColors.TryGetValue(nameID, out var c) ? c : default;
        public static void SetGlobalColor(int nameID, Color value) => _globalColors[nameID] = value;
        public static Vector4 GetGlobalVector(int nameID) => _globalVectors.TryGetValue(nameID, out var v) ? v : default;
        public static void SetGlobalVector(int nameID, Vector4 value) => _globalVectors[nameID] = value;
    }
}
