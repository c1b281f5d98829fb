// Stand-in for the Unity player loop (the engine is not available here). This is the host API:
// the host program calls EngineLoop.RunFrame(deltaTime) once per frame; it advances Time, runs Start
// (once) and Update on every active and enabled MonoBehaviour, steps coroutines, runs LateUpdate and the UI
// layout pass, then processes pending Destroys and clears the one-frame input.
// EngineLoop.Roots() lists the root GameObjects (e.g. to print the UI tree).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static void Register(MonoBehaviour mb) => s_behaviours.Add(mb);
        internal static void AddCoroutine(Coroutine co) => s_coroutines.Add(co);

        public static IEnumerable<GameObject> Roots()
            => GameObject.s_all.Where(g => !g.m_destroyed && g.transform.parent == null).ToArray();

        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            s_behaviours.RemoveAll(b => b.m_destroyed);
            var live = s_behaviours.OrderBy(b => b.GetType().GetCustomAttributes(typeof(DefaultExecutionOrder), true)
                .Cast<DefaultExecutionOrder>().Select(a => a.order).FirstOrDefault()).ToArray();

            foreach (var mb in live)
                if (mb.isActiveAndEnabled && !mb.m_started) { mb.m_started = true; Messages.Send(mb, "Start"); }
            foreach (var mb in live)
                if (mb.m_started && mb.isActiveAndEnabled) Messages.Send(mb, "Update");

            StepCoroutines();
            foreach (var mb in live)
                if (mb.m_started && mb.isActiveAndEnabled) Messages.Send(mb, "LateUpdate");
            UI.LayoutRebuilder.RebuildAll();

            Object.ProcessPendingDestroys();
            Input.EndFrame();
        }

        private static void StepCoroutines()
        {
            foreach (var co in s_coroutines.ToArray()) co.Step();
            s_coroutines.RemoveAll(c => c.Done);
        }
    }
}
