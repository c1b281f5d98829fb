// Stand-in for UnityEngine's coroutine scheduler types (the engine is not available here):
// Coroutine, YieldInstruction, WaitForSeconds(Realtime), WaitForEndOfFrame, CustomYieldInstruction. EngineLoop steps the running coroutines once per frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0f) m_until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_until) return true;
                m_until = -1f;
                return false;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private object m_wait;
        private float m_resumeAt;
        private int m_lastFrame = -1;

        internal IEnumerator Root { get; }
        internal bool Done { get; private set; }
        internal bool WaitsForEndOfFrame => m_wait is WaitForEndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            Root = routine;
            m_stack.Push(routine);
        }

        internal void Stop() { Done = true; m_stack.Clear(); }

        private bool Ready()
        {
            switch (m_wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= m_resumeAt;
                case Coroutine c: return c.Done;
                default: return true;
            }
        }

        // Runs the routine until its next yield (if what it waits for is over). endOfFrame: the pass after LateUpdate.
        internal void Step(bool endOfFrame)
        {
            if (Done) return;
            if (!m_owner || !m_owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (WaitsForEndOfFrame != endOfFrame || !Ready()) return;
            if (!endOfFrame && m_lastFrame == Time.frameCount && m_wait == null) return;
            m_lastFrame = Time.frameCount;
            m_wait = null;
            try
            {
                while (m_stack.Count > 0)
                {
                    var top = m_stack.Peek();
                    if (!top.MoveNext()) { if (Done) return; m_stack.Pop(); continue; }
                    object cur = top.Current;
                    if (top is CustomYieldInstruction) { m_wait = null; return; }
                    if (cur is IEnumerator nested) { m_stack.Push(nested); continue; }
                    m_wait = cur;
                    if (cur is WaitForSeconds w) m_resumeAt = Time.time + w.m_Seconds;
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e, m_owner); }
            Stop();
            m_owner.m_coroutines.Remove(this);
        }
    }
}
