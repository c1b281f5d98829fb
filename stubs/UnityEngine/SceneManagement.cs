// Stand-in for UnityEngine.SceneManagement (the engine is not available here): one scene, recorded per
// GameObject; moving an object to a scene only records it there.
namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) { Debug.LogError("Only root GameObjects can be moved to a scene."); return; }
            go.m_scene = scene;
        }
    }
}
