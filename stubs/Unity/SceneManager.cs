// Stands in for UnityEngine.SceneManagement.SceneManager (src names the namespace UnityEngine.SceneManagement in a using only).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
