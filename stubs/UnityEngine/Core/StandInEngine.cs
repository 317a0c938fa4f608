// Stand-in for Unity's player loop (not Unity API): the host's engine. Step() runs one frame of
// FrameTime simulated seconds: Start, FixedUpdate + physics, Update, coroutines, invokes,
// LateUpdate, end-of-frame coroutines, then the deferred Destroy calls. Script exceptions are
// logged and the loop goes on, as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StandInEngine
    {
        /// <summary>
        /// Each frame advances the clocks by this fixed step of simulated seconds, unlike Unity,
        /// where deltaTime is the measured wall-clock time between frames.
        /// </summary>
        public const float FrameTime = 0.02f;

        // Slack for comparing simulated clocks (sums of float steps kept in double).
        internal const double TimeEpsilon = 1e-6;

        internal enum Phase
        {
            Idle,
            Start,
            FixedUpdate,
            AfterPhysics,
            Update,
            Coroutines,
            Invokes,
            LateUpdate,
            EndOfFrame,
            Destroy
        }

        struct PendingDestroy
        {
            public Object Target;
            public double When;
        }

        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_fixedList = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_updateList = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_lateList = new List<MonoBehaviour>();
        static readonly List<PendingDestroy> s_destroyQueue = new List<PendingDestroy>();
        static bool s_listsDirty;
        static bool s_inStep;

        internal static Phase CurrentPhase { get; private set; }

        // Where log lines go; null means Console.Error.
        public static Action<string> LogSink;

        public static void Log(string message)
        {
            Action<string> sink = LogSink;
            if (sink != null)
            {
                sink(message);
            }
            else
            {
                Console.Error.WriteLine(message);
            }
        }

        internal static void LogException(Exception e)
        {
            Log(e.ToString());
        }

        // Runs one script message, logging what it throws.
        internal static void Call(MonoBehaviour b, Action<MonoBehaviour> message)
        {
            if (message == null)
            {
                return;
            }
            try
            {
                message(b);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        // ---- the frame ------------------------------------------------------------------------

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Step();
            }
        }

        public static void RunSeconds(float s)
        {
            int n = (int)Math.Ceiling(s / FrameTime - 1e-4);
            RunFrames(n);
        }

        public static void Step()
        {
            if (s_inStep)
            {
                Log("StandInEngine.Step called from inside a frame; ignored.");
                return;
            }
            s_inStep = true;
            try
            {
                Time.s_frameCount++;
                double scaled = (double)FrameTime * Time.timeScale;
                Time.s_unscaledTime += FrameTime;
                // Realtime advances by the frame step too, not by wall-clock time as Unity's
                // realtimeSinceStartup does.
                Time.s_realtime += FrameTime;
                Time.s_deltaTime = (float)scaled;
                Time.s_time += scaled;

                CurrentPhase = Phase.Start;
                RunPendingStarts();

                double fdt = Time.fixedDeltaTime;
                int fixedSteps = 0;
                // At most ten fixed steps run per frame, and any backlog past that is dropped
                // below. Unity limits catch-up through Time.maximumDeltaTime rather than a step
                // count.
                while (Time.s_fixedTime + fdt <= Time.s_time + TimeEpsilon && fixedSteps < 10)
                {
                    fixedSteps++;
                    Time.s_fixedTime += fdt;
                    Time.s_inFixedStep = true;
                    CurrentPhase = Phase.FixedUpdate;
                    RunList(s_fixedList, Phase.FixedUpdate);
                    Physics.Simulate((float)fdt);
                    CurrentPhase = Phase.AfterPhysics;
                    Scheduler.Resume(Phase.AfterPhysics);
                    Time.s_inFixedStep = false;
                }
                if (fixedSteps == 10)
                {
                    // Too far behind (fixedDeltaTime made tiny): catch the fixed clock up.
                    Time.s_fixedTime = Time.s_time;
                }

                CurrentPhase = Phase.Update;
                RunList(s_updateList, Phase.Update);
                CurrentPhase = Phase.Coroutines;
                Scheduler.Resume(Phase.Coroutines);
                CurrentPhase = Phase.Invokes;
                Scheduler.RunInvokes();
                CurrentPhase = Phase.LateUpdate;
                RunList(s_lateList, Phase.LateUpdate);
                CurrentPhase = Phase.EndOfFrame;
                Scheduler.Resume(Phase.EndOfFrame);
                // Deferred destroys run after the end-of-frame coroutines here. In Unity,
                // destruction happens before rendering, and WaitForEndOfFrame resumes only after
                // rendering.
                CurrentPhase = Phase.Destroy;
                RunDestroyQueue();

                CompactLists();
                Scheduler.Compact();
                Physics.Compact();
                Object.CompactRegistry(false);
            }
            finally
            {
                Time.s_inFixedStep = false;
                CurrentPhase = Phase.Idle;
                s_inStep = false;
            }
        }

        static void RunPendingStarts()
        {
            int n = s_pendingStart.Count;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = s_pendingStart[i];
                b.m_pendingStart = false;
                if (b.m_live && !b.m_started)
                {
                    RunStart(b);
                }
            }
            s_pendingStart.RemoveRange(0, n);
        }

        static void RunStart(MonoBehaviour b)
        {
            b.m_started = true;
            MessageTable t = b.Messages;
            if (t.StartRoutine != null)
            {
                try
                {
                    System.Collections.IEnumerator routine = t.StartRoutine(b);
                    if (routine != null && b.m_live)
                    {
                        b.StartCoroutine(routine);
                    }
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
            else
            {
                Call(b, t.Start);
            }
        }

        static void RunList(List<MonoBehaviour> list, Phase phase)
        {
            int n = list.Count;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = list[i];
                if (!b.m_live)
                {
                    continue;
                }
                if (!b.m_started)
                {
                    // Start always comes before the first per-frame message.
                    RunStart(b);
                    if (!b.m_live)
                    {
                        continue;
                    }
                }
                MessageTable t = b.m_messages;
                Action<MonoBehaviour> m = phase == Phase.FixedUpdate ? t.FixedUpdate : phase == Phase.Update ? t.Update : t.LateUpdate;
                try
                {
                    m(b);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        // A behaviour became live: into the per-phase lists it has messages for, and Start pending.
        internal static void RegisterLive(MonoBehaviour b)
        {
            MessageTable t = b.Messages;
            if (!b.m_inLists)
            {
                bool any = false;
                if (t.FixedUpdate != null)
                {
                    s_fixedList.Add(b);
                    any = true;
                }
                if (t.Update != null)
                {
                    s_updateList.Add(b);
                    any = true;
                }
                if (t.LateUpdate != null)
                {
                    s_lateList.Add(b);
                    any = true;
                }
                b.m_inLists = any;
            }
            if (!b.m_started && !b.m_pendingStart)
            {
                if (t.HasStart)
                {
                    b.m_pendingStart = true;
                    s_pendingStart.Add(b);
                }
                else
                {
                    b.m_started = true;
                }
            }
        }

        internal static void MarkListsDirty()
        {
            s_listsDirty = true;
        }

        static void CompactLists()
        {
            if (!s_listsDirty)
            {
                return;
            }
            s_listsDirty = false;
            CompactList(s_fixedList);
            CompactList(s_updateList);
            CompactList(s_lateList);
        }

        static void CompactList(List<MonoBehaviour> list)
        {
            int w = 0;
            for (int r = 0; r < list.Count; r++)
            {
                MonoBehaviour b = list[r];
                if (b.m_live)
                {
                    list[w++] = b;
                }
                else
                {
                    b.m_inLists = false;
                }
            }
            list.RemoveRange(w, list.Count - w);
        }

        // ---- destruction ----------------------------------------------------------------------

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_destroyQueue.Add(new PendingDestroy { Target = obj, When = Time.s_time + Math.Max(0f, delay) });
        }

        static void RunDestroyQueue()
        {
            // OnDestroy may queue more; those due now run in this pass too.
            int guard = 0;
            bool any = true;
            while (any && guard++ < 100)
            {
                any = false;
                for (int i = 0; i < s_destroyQueue.Count; i++)
                {
                    PendingDestroy p = s_destroyQueue[i];
                    if (p.When > Time.s_time + TimeEpsilon)
                    {
                        continue;
                    }
                    s_destroyQueue.RemoveAt(i);
                    i--;
                    any = true;
                    if (p.Target)
                    {
                        try
                        {
                            p.Target.DestroyNow();
                        }
                        catch (Exception e)
                        {
                            LogException(e);
                        }
                    }
                }
            }
        }

        // ---- scenes ---------------------------------------------------------------------------

        static List<GameObject> Roots(bool includeDontDestroy)
        {
            var roots = new List<GameObject>();
            int slots = Object.RegistrySlotCount;
            for (int i = 0; i < slots; i++)
            {
                if (Object.RegistrySlot(i) is GameObject go && !go.m_destroyed && (object)go.m_transform.m_parent == null
                    && (includeDontDestroy || !go.m_dontDestroyOnLoad))
                {
                    roots.Add(go);
                }
            }
            return roots;
        }

        // Destroys every root GameObject not marked DontDestroyOnLoad (OnDestroy runs), like leaving a world.
        public static void UnloadScene()
        {
            foreach (GameObject go in Roots(false))
            {
                if (go)
                {
                    try
                    {
                        go.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        LogException(e);
                    }
                }
            }
            CompactLists();
            Scheduler.Compact();
            Physics.Compact();
            Object.CompactRegistry(false);
        }

        // Destroys everything (DontDestroyOnLoad too), then resets time, queues and the registry,
        // so a process can run several games one after another.
        public static void Shutdown()
        {
            if (s_inStep)
            {
                throw new InvalidOperationException("StandInEngine.Shutdown cannot run inside a frame; call it between Step calls.");
            }
            List<GameObject> roots = Roots(true);
            foreach (GameObject go in roots)
            {
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (b.m_live)
                    {
                        Call(b, b.Messages.OnApplicationQuit);
                    }
                }
            }
            foreach (GameObject go in roots)
            {
                if (go)
                {
                    try
                    {
                        go.DestroyNow();
                    }
                    catch (Exception e)
                    {
                        LogException(e);
                    }
                }
            }
            s_pendingStart.Clear();
            s_fixedList.Clear();
            s_updateList.Clear();
            s_lateList.Clear();
            s_destroyQueue.Clear();
            s_listsDirty = false;
            Scheduler.Reset();
            Physics.Reset();
            Object.ResetRegistry();
            Time.Reset();
        }
    }
}
