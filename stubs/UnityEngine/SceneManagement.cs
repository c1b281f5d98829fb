// Stand-in for UnityEngine.SceneManagement (the engine is not available here): one scene handle per
// GameObject; moving an object to a scene only records it there.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_handle;
        public string name => m_handle == 0 ? "" : "Main";
        public bool IsValid() => m_handle != 0;
        public int handle => m_handle;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { m_handle = 1 };
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) { Debug.LogError("Only root GameObjects can be moved to a scene."); return; }
            go.m_scene = scene;
        }
    }
}
