// Stand-in for Unity's coroutine types (YieldInstruction, Coroutine, WaitForSeconds,
// WaitForSecondsRealtime, WaitForFixedUpdate, CustomYieldInstruction) and the scheduler that
// resumes coroutines and fires InvokeRepeating on simulated time.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        // The clock starts at the first check, so one instance can be yielded again.
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0)
                {
                    m_WaitUntil = Time.s_realtime + waitTime;
                }
                bool wait = Time.s_realtime < m_WaitUntil - StandInEngine.TimeEpsilon;
                if (!wait)
                {
                    m_WaitUntil = -1;
                }
                return wait;
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            None,
            NextFrame,
            Seconds,
            FixedUpdate,
            Custom,
            Nested
        }

        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal bool m_done;
        internal Wait m_wait;
        internal int m_frame;
        internal double m_resumeAt;
        internal StandInEngine.Phase m_phase;
        internal CustomYieldInstruction m_custom;
        internal Coroutine m_waitingOn;
        internal Coroutine m_waiter;

        internal Coroutine()
        {
        }
    }

    internal static class Scheduler
    {
        sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public Action<MonoBehaviour> Call;
            public double Next;
            public float Repeat;
            public bool Cancelled;
        }

        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static bool s_coroutinesDirty;
        static bool s_invokesDirty;

        internal static void Reset()
        {
            foreach (Coroutine c in s_coroutines)
            {
                c.m_done = true;
            }
            s_coroutines.Clear();
            s_invokes.Clear();
        }

        // ---- coroutines -----------------------------------------------------------------------

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        static bool OwnerAlive(Coroutine co)
        {
            MonoBehaviour o = co.m_owner;
            return !o.m_destroyed && (object)o.m_gameObject != null && o.m_gameObject.m_activeInHierarchy;
        }

        // Runs the routine until it yields something to wait for, or ends.
        static void Advance(Coroutine co)
        {
            int immediate = 0;
            while (!co.m_done)
            {
                if (!OwnerAlive(co))
                {
                    Finish(co, false);
                    return;
                }
                co.m_wait = Coroutine.Wait.None;
                bool more;
                try
                {
                    more = co.m_routine.MoveNext();
                }
                catch (Exception e)
                {
                    StandInEngine.LogException(e);
                    Finish(co, true);
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!more)
                {
                    Finish(co, true);
                    return;
                }
                // After 10000 yields in a row that need no wait, the routine is parked until the
                // next frame; this cap belongs to the stub and has no Unity counterpart.
                if (SetWait(co, co.m_routine.Current) || ++immediate > 10000)
                {
                    if (co.m_wait == Coroutine.Wait.None)
                    {
                        co.m_wait = Coroutine.Wait.NextFrame;
                        co.m_frame = Time.s_frameCount;
                    }
                    return;
                }
            }
        }

        // True when the coroutine must wait; false to go on at once.
        static bool SetWait(Coroutine co, object y)
        {
            co.m_frame = Time.s_frameCount;
            co.m_phase = StandInEngine.CurrentPhase;
            if (y == null)
            {
                co.m_wait = Coroutine.Wait.NextFrame;
                return true;
            }
            if (y is WaitForSeconds w)
            {
                co.m_wait = Coroutine.Wait.Seconds;
                co.m_resumeAt = Time.s_time + w.m_Seconds;
                return true;
            }
            if (y is WaitForFixedUpdate)
            {
                co.m_wait = Coroutine.Wait.FixedUpdate;
                return true;
            }
            if (y is Coroutine child)
            {
                if (child.m_done)
                {
                    co.m_wait = Coroutine.Wait.NextFrame;
                    return true;
                }
                co.m_wait = Coroutine.Wait.Nested;
                co.m_waitingOn = child;
                child.m_waiter = co;
                return true;
            }
            if (y is CustomYieldInstruction custom)
            {
                bool keep;
                try
                {
                    keep = custom.keepWaiting;
                }
                catch (Exception e)
                {
                    StandInEngine.LogException(e);
                    Finish(co, true);
                    return true;
                }
                if (!keep)
                {
                    return false;
                }
                co.m_wait = Coroutine.Wait.Custom;
                co.m_custom = custom;
                return true;
            }
            if (y is IEnumerator nested)
            {
                // A yielded enumerator runs as a child coroutine; the parent waits for its end.
                // The waiter link is set after the child's first run, so a child that ends at once
                // does not resume the parent from inside the parent's own step.
                var sub = new Coroutine { m_owner = co.m_owner, m_routine = nested };
                s_coroutines.Add(sub);
                Advance(sub);
                if (sub.m_done)
                {
                    return false;
                }
                co.m_wait = Coroutine.Wait.Nested;
                co.m_waitingOn = sub;
                sub.m_waiter = co;
                return true;
            }
            co.m_wait = Coroutine.Wait.NextFrame;
            return true;
        }

        static void Finish(Coroutine co, bool resumeWaiter)
        {
            co.m_done = true;
            co.m_custom = null;
            s_coroutinesDirty = true;
            Coroutine waiter = co.m_waiter;
            co.m_waiter = null;
            if (resumeWaiter && waiter != null && !waiter.m_done && waiter.m_wait == Coroutine.Wait.Nested && ReferenceEquals(waiter.m_waitingOn, co))
            {
                // Unity resumes the parent as soon as the child ends.
                waiter.m_waitingOn = null;
                Advance(waiter);
            }
        }

        // One pass over the coroutines waiting for `phase`.
        internal static void Resume(StandInEngine.Phase phase)
        {
            int n = s_coroutines.Count;
            int frame = Time.s_frameCount;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = s_coroutines[i];
                if (co.m_done)
                {
                    continue;
                }
                if (!OwnerAlive(co))
                {
                    Finish(co, false);
                    continue;
                }
                bool go = false;
                switch (co.m_wait)
                {
                    case Coroutine.Wait.NextFrame:
                        go = phase == StandInEngine.Phase.Coroutines && frame > co.m_frame;
                        break;
                    case Coroutine.Wait.Seconds:
                        go = phase == StandInEngine.Phase.Coroutines && Time.s_time >= co.m_resumeAt - StandInEngine.TimeEpsilon;
                        break;
                    case Coroutine.Wait.FixedUpdate:
                        go = phase == StandInEngine.Phase.AfterPhysics && (frame > co.m_frame || co.m_phase < StandInEngine.Phase.AfterPhysics);
                        break;
                    case Coroutine.Wait.Custom:
                        if (phase == StandInEngine.Phase.Coroutines)
                        {
                            try
                            {
                                go = !co.m_custom.keepWaiting;
                            }
                            catch (Exception e)
                            {
                                StandInEngine.LogException(e);
                                Finish(co, true);
                            }
                        }
                        break;
                    case Coroutine.Wait.Nested:
                        go = co.m_waitingOn == null || co.m_waitingOn.m_done;
                        break;
                }
                if (go && !co.m_done)
                {
                    co.m_waitingOn = null;
                    co.m_custom = null;
                    Advance(co);
                }
            }
        }

        internal static void Stop(MonoBehaviour owner, Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_owner, owner))
            {
                StopTree(routine);
            }
        }

        // Stopping a coroutine also stops the child it is waiting on.
        static void StopTree(Coroutine co)
        {
            while (co != null && !co.m_done)
            {
                Coroutine child = co.m_wait == Coroutine.Wait.Nested ? co.m_waitingOn : null;
                co.m_done = true;
                co.m_waiter = null;
                s_coroutinesDirty = true;
                co = child != null && ReferenceEquals(child.m_owner, co.m_owner) ? child : null;
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            for (int i = 0; i < s_coroutines.Count; i++)
            {
                Coroutine co = s_coroutines[i];
                if (!co.m_done && ReferenceEquals(co.m_owner, owner))
                {
                    co.m_done = true;
                    co.m_waiter = null;
                    s_coroutinesDirty = true;
                }
            }
        }

        // ---- invokes --------------------------------------------------------------------------

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeat)
        {
            Action<MonoBehaviour> call = MessageTable.ByName(owner.GetType(), methodName);
            if (call == null)
            {
                StandInEngine.Log("Trying to Invoke method: " + owner.GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }
            s_invokes.Add(new InvokeEntry
            {
                Owner = owner,
                Method = methodName,
                Call = call,
                Next = Time.s_time + Math.Max(0f, time),
                Repeat = repeat
            });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            for (int i = 0; i < s_invokes.Count; i++)
            {
                InvokeEntry e = s_invokes[i];
                if (!e.Cancelled && ReferenceEquals(e.Owner, owner) && (methodName == null || e.Method == methodName))
                {
                    e.Cancelled = true;
                    s_invokesDirty = true;
                }
            }
        }

        internal static void RunInvokes()
        {
            int n = s_invokes.Count;
            for (int i = 0; i < n; i++)
            {
                InvokeEntry e = s_invokes[i];
                int fired = 0;
                while (!e.Cancelled && Time.s_time >= e.Next - StandInEngine.TimeEpsilon && fired < 1000)
                {
                    if (e.Owner.m_destroyed)
                    {
                        e.Cancelled = true;
                        s_invokesDirty = true;
                        break;
                    }
                    if (e.Repeat > 0f)
                    {
                        e.Next += e.Repeat;
                    }
                    else
                    {
                        e.Cancelled = true;
                        s_invokesDirty = true;
                    }
                    fired++;
                    StandInEngine.Call(e.Owner, e.Call);
                }
            }
        }

        internal static void Compact()
        {
            if (s_coroutinesDirty)
            {
                s_coroutines.RemoveAll(c => c.m_done);
                s_coroutinesDirty = false;
            }
            if (s_invokesDirty)
            {
                s_invokes.RemoveAll(e => e.Cancelled);
                s_invokesDirty = false;
            }
        }
    }
}
