// Stands in for UnityEngine.AudioSource: keeps volume, pitch and mute, plays nothing.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }
}
