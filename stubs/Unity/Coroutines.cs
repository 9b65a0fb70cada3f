// Stand-in for Unity's coroutines: MonoBehaviour.StartCoroutine runs an IEnumerator up to its
// first yield, then EngineLoop resumes it: after Update for null (next frame), WaitForSeconds,
// WaitForSecondsRealtime, WaitUntil/WaitWhile, another Coroutine or an AsyncOperation; after the
// physics step for WaitForFixedUpdate; at the end of the frame for WaitForEndOfFrame. A yielded
// IEnumerator runs nested. Coroutines stop with their object's deactivation or destruction.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>A yield that holds the coroutine while keepWaiting (checked once a frame).</summary>
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    /// <summary>A background job (scene load, web request...) a coroutine can wait for.</summary>
    public partial class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        internal float m_Progress;
        Action<AsyncOperation> m_Completed;

        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : m_Progress;
        /// <summary>
        /// Only stored here; Unity uses it to order pending asynchronous operations.
        /// </summary>
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Called when done (at once if it already is).</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (m_Done) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }

        internal void Complete()
        {
            if (m_Done) return;
            m_Done = true;
            m_Progress = 1f;
            var done = m_Completed;
            m_Completed = null;
            done?.Invoke(this);
        }
    }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new();
        internal bool m_Done;
        internal object m_Waiting;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }
    }

    /// <summary>The running coroutines and the frame phases that resume them.</summary>
    internal static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new();

        internal enum Phase { AfterUpdate, AfterFixedStep, EndOfFrame }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_Running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co)
        {
            if (co != null && co.m_Owner == owner) Finish(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running.ToArray())
                if (co.m_Owner == owner && co.m_Routine == routine) Finish(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            if (s_Running.Count == 0) return;
            foreach (Coroutine co in s_Running.ToArray())
                if (ReferenceEquals(co.m_Owner, owner)) Finish(co);
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_Running) co.m_Done = true;
            s_Running.Clear();
        }

        static void Finish(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            s_Running.Remove(co);
        }

        /// <summary>Resumes every coroutine whose wait ends in this phase.</summary>
        internal static void Resume(Phase phase)
        {
            if (s_Running.Count == 0) return;
            foreach (Coroutine co in s_Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.gameObject.activeInHierarchy) { Finish(co); continue; }
                if (Ready(co, phase)) Advance(co);
            }
        }

        static bool Ready(Coroutine co, Phase phase)
        {
            switch (co.m_Waiting)
            {
                case WaitForFixedUpdate:
                    return phase == Phase.AfterFixedStep;
                case WaitForEndOfFrame:
                    return phase == Phase.EndOfFrame;
                case WaitForSeconds:
                    return phase == Phase.AfterUpdate && Time.frameCount >= co.m_ResumeFrame && Time.time >= co.m_ResumeTime;
                case Coroutine other:
                    return phase == Phase.AfterUpdate && other.m_Done;
                case AsyncOperation op:
                    return phase == Phase.AfterUpdate && op.isDone;
                default:
                    return phase == Phase.AfterUpdate && Time.frameCount >= co.m_ResumeFrame;
            }
        }

        /// <summary>Runs the coroutine until it waits or ends.</summary>
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    Finish(co);
                    return;
                }
                if (co.m_Done) return;
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Waiting = yielded;
                co.m_ResumeFrame = Time.frameCount + 1;
                if (yielded is WaitForSeconds wait) co.m_ResumeTime = Time.time + wait.m_Seconds;
                return;
            }
        }
    }
}
