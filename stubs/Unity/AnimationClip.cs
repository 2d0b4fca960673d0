// Stands in for UnityEngine.AnimationClip and AnimationEvent: a clip with its length and events.
namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
        public float floatParameter { get; set; }
    }
}
