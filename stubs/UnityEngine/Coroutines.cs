// Stand-in for UnityEngine's coroutine scheduler (the engine is not available here): Coroutine. The plug-in's
// routines yield null or a nested routine; EngineLoop steps the running coroutines once per frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private int m_lastFrame = -1;

        internal bool Done { get; private set; }

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        internal void Stop() { Done = true; m_stack.Clear(); }

        // Runs the routine until its next yield, once a frame.
        internal void Step()
        {
            if (Done) return;
            if (!m_owner || !m_owner.gameObject.activeInHierarchy) { Stop(); return; }
            if (m_lastFrame == Time.frameCount) return;
            m_lastFrame = Time.frameCount;
            try
            {
                while (m_stack.Count > 0)
                {
                    var top = m_stack.Peek();
                    if (!top.MoveNext()) { if (Done) return; m_stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { m_stack.Push(nested); continue; }
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e, m_owner); }
            Stop();
            m_owner.m_coroutines.Remove(this);
        }
    }
}
