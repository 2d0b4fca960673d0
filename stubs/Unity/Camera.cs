// Stands in for UnityEngine.Camera: a camera component; with no tags here, main is the first enabled camera.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public static Camera main => Engine.Find<Camera>(false).FirstOrDefault(c => c.enabled);
    }
}
