// Stand-in for Unity's player loop: the one entry that runs a frame (used by the player program
// and the tests). A frame: advance Time, load a requested scene, Start new scripts, run the fixed
// steps that are due (FixedUpdate, the physics step, WaitForFixedUpdate), Update, resume
// coroutines, LateUpdate, WaitForEndOfFrame, then the destroys that are due. Reset() empties the
// world between tests.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        // Scripts that have woken, in execution order (DefaultExecutionOrder, then wake order).
        static readonly List<MonoBehaviour> s_Behaviours = new();
        static readonly List<MonoBehaviour> s_PendingStart = new();
        static readonly List<(Object obj, float at)> s_Destroys = new();
        static MonoBehaviour[] s_Snapshot = Array.Empty<MonoBehaviour>();
        internal static bool s_Dirty;
        static float s_FixedAccumulator;

        /// <summary>Runs one frame of dt real seconds.</summary>
        public static void Frame(float dt)
        {
            Time.frameCount++;
            Time.s_UnscaledDeltaTime = dt;
            Time.s_UnscaledTime += dt;
            float scaled = MathF.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.s_DeltaTime = scaled;
            Time.s_Time += scaled;
            Time.s_TimeAsDouble += scaled;

            SceneManagement.SceneManager.LoadPending();
            RunStarts();

            s_FixedAccumulator += scaled;
            float step = Time.fixedDeltaTime;
            while (step > 0f && s_FixedAccumulator >= step - 1e-6f)
            {
                s_FixedAccumulator -= step;
                Time.s_FixedTime += step;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (MonoBehaviour b in Snapshot())
                        if (b.m_FixedUpdate != null && b.m_Started && b.isActiveAndEnabled) Call(b.m_FixedUpdate, b);
                    StepPhysics(step);
                    Coroutines.Resume(Coroutines.Phase.AfterFixedStep);
                }
                finally { Time.s_InFixedStep = false; }
            }

            RunStarts();
            foreach (MonoBehaviour b in Snapshot())
                if (b.m_Update != null && b.m_Started && b.isActiveAndEnabled) Call(b.m_Update, b);
            Coroutines.Resume(Coroutines.Phase.AfterUpdate);
            foreach (MonoBehaviour b in Snapshot())
                if (b.m_LateUpdate != null && b.m_Started && b.isActiveAndEnabled) Call(b.m_LateUpdate, b);
            Coroutines.Resume(Coroutines.Phase.EndOfFrame);
            RunDestroys();
        }

        /// <summary>Destroys every object (DontDestroyOnLoad ones too) and resets time and scenes.</summary>
        public static void Reset()
        {
            foreach (GameObject go in new List<GameObject>(GameObject.s_All))
                if (go.m_Transform.m_Parent == null) go.DestroyNow();
            GameObject.s_All.Clear();
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            s_Destroys.Clear();
            s_Snapshot = Array.Empty<MonoBehaviour>();
            s_Dirty = false;
            s_FixedAccumulator = 0f;
            Coroutines.Clear();
            Time.Reset();
            Application.Reset();
            SceneManagement.SceneManager.Reset();
            ResetPhysics();
        }

        /// <summary>Filled by the physics stand-in: one fixed step of dt seconds.</summary>
        static partial void StepPhysics(float dt);
        /// <summary>Filled by the physics stand-in: back to default settings.</summary>
        static partial void ResetPhysics();

        internal static void Register(MonoBehaviour b)
        {
            // After every script of the same or a lower order, so equal orders keep wake order.
            int lo = 0, hi = s_Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (s_Behaviours[mid].m_Order <= b.m_Order) lo = mid + 1; else hi = mid;
            }
            s_Behaviours.Insert(lo, b);
            s_PendingStart.Add(b);
            s_Dirty = true;
        }

        static MonoBehaviour[] Snapshot()
        {
            if (s_Dirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Snapshot = s_Behaviours.ToArray();
                s_Dirty = false;
            }
            return s_Snapshot;
        }

        static void RunStarts()
        {
            if (s_PendingStart.Count == 0) return;
            var ready = new List<MonoBehaviour>();
            s_PendingStart.RemoveAll(b =>
            {
                if (b.m_Destroyed) return true;
                if (!b.isActiveAndEnabled) return false;
                ready.Add(b);
                return true;
            });
            ready.Sort((a, b) => a.m_Order.CompareTo(b.m_Order));
            foreach (MonoBehaviour b in ready)
                if (!b.m_Destroyed && !b.m_Started) b.RunStart();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_Destroys.Add((obj, Time.time + MathF.Max(0f, delay)));
            if (obj is MonoBehaviour || obj is GameObject) s_Dirty = true;
        }

        static void RunDestroys()
        {
            if (s_Destroys.Count == 0) return;
            var due = new List<Object>();
            float now = Time.time;
            s_Destroys.RemoveAll(d =>
            {
                if (d.at > now) return false;
                due.Add(d.obj);
                return true;
            });
            foreach (Object o in due)
                if (o) o.DestroyNow();
            if (due.Count > 0) s_Dirty = true;
        }

        static void Call(Action message, MonoBehaviour target)
        {
            try { message(); }
            catch (Exception e) { Debug.LogException(e, target); }
        }

        /// <summary>Calls a message found by reflection, logging what it throws as Unity does.</summary>
        internal static void Invoke(MonoBehaviour target, MethodInfo message)
        {
            if (message == null) return;
            try { message.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
        }
    }
}
