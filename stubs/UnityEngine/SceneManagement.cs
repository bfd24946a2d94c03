// Stand-in for the game's Unity scene manager: one active scene. Loading a scene destroys
// the previous scene's objects, all but the HideAndDontSave ones.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public GameObject[] GetRootGameObjects() =>
            Object.FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null && go.hideFlags != HideFlags.HideAndDontSave).ToArray();
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in _active.GetRootGameObjects()) Object.Destroy(go);
            _active = new Scene { name = sceneName };
        }
    }
}
