// Stands in for UnityEngine.Animator: keeps its settings and parameter values; it has no states or clips to play.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        readonly HashSet<int> _triggers = new HashSet<int>();

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool logWarnings { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Always empty in this stub, even after values are set, unlike Unity, which lists the
        /// parameters of the assigned controller.
        /// </summary>
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name)
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        /// <summary>
        /// Any id is stored and read back in this stub, where Unity warns about a parameter that
        /// its controller lacks and keeps nothing.
        /// </summary>
        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => _bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetTrigger(int id) => _triggers.Add(id);
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));

        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; set; }
        public int tagHash { get; set; }
        public float normalizedTime { get; set; }
        public float length { get; set; }
        public bool loop { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public enum AnimatorControllerParameterType { Float, Bool, Trigger }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }
}
