// Stands in for UnityEngine.Audio.AudioMixerGroup (src names the namespace UnityEngine.Audio in a using only).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
