// Stand-in for Unity's coroutine types: Coroutine steps an IEnumerator (with nested enumerators) and waits on what
// it yields; the yield instructions hold their condition. Engine's frame loop resumes waiting coroutines.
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
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    // Unity steps a custom instruction like a nested enumerator: it is asked each frame whether to keep waiting.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f)
                {
                    // Engine.Tick moves the real-time clock forward only by the seconds it is
                    // given. Unlike in Unity, this wait therefore ends after that much ticked
                    // time, not after wall-clock time.
                    m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                }
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait)
                {
                    m_WaitUntil = -1f;
                }
                return wait;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !m_Predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return m_Predicate(); }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum WaitKind
        {
            NextFrame,
            Seconds,
            FixedUpdate,
            EndOfFrame,
            Coroutine,
            Operation
        }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private List<Coroutine> m_Waiters;
        internal WaitKind m_Kind;
        internal float m_ResumeTime;
        internal AsyncOperation m_Operation;
        internal int m_StepFrame;
        internal int m_StepFixed;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Push(routine);
        }

        // Runs the routine up to its next wait that is not met yet.
        internal void Step()
        {
            m_StepFrame = Time.frameCount;
            m_StepFixed = Engine.FixedStepCount;
            while (m_Stack.Count > 0 && !m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Finish(true);
                    return;
                }
                if (m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    m_Stack.Pop();
                    continue;
                }
                object current = top.Current;
                IEnumerator nested = current as IEnumerator;
                if (nested != null)
                {
                    m_Stack.Push(nested);
                    continue;
                }
                if (Wait(current))
                {
                    return;
                }
            }
            if (!m_Done)
            {
                Finish(true);
            }
        }

        // Sets what the coroutine waits for; false when that is already met and the routine goes on at once.
        private bool Wait(object instruction)
        {
            m_Operation = null;
            if (instruction is WaitForSeconds seconds)
            {
                m_Kind = WaitKind.Seconds;
                m_ResumeTime = Time.time + seconds.m_Seconds;
            }
            else if (instruction is WaitForFixedUpdate)
            {
                m_Kind = WaitKind.FixedUpdate;
            }
            else if (instruction is WaitForEndOfFrame)
            {
                m_Kind = WaitKind.EndOfFrame;
            }
            else if (instruction is Coroutine other)
            {
                if (other.m_Done)
                {
                    return false;
                }
                m_Kind = WaitKind.Coroutine;
                if (other.m_Waiters == null)
                {
                    other.m_Waiters = new List<Coroutine>();
                }
                other.m_Waiters.Add(this);
            }
            else if (instruction is AsyncOperation operation)
            {
                m_Kind = WaitKind.Operation;
                m_Operation = operation;
            }
            else
            {
                m_Kind = WaitKind.NextFrame;
            }
            return true;
        }

        // Whether the frame loop may resume the coroutine in the phase given.
        internal bool IsReady(WaitKind phase)
        {
            switch (m_Kind)
            {
                case WaitKind.NextFrame:
                    return phase == WaitKind.NextFrame && m_StepFrame < Time.frameCount;
                case WaitKind.Seconds:
                    return phase == WaitKind.NextFrame && m_StepFrame < Time.frameCount && Time.time >= m_ResumeTime;
                case WaitKind.Operation:
                    return phase == WaitKind.NextFrame && m_Operation.isDone;
                case WaitKind.FixedUpdate:
                    return phase == WaitKind.FixedUpdate && m_StepFixed < Engine.FixedStepCount;
                case WaitKind.EndOfFrame:
                    return phase == WaitKind.EndOfFrame;
                default:
                    return false;
            }
        }

        internal void Stop()
        {
            if (!m_Done)
            {
                Finish(false);
            }
        }

        private void Finish(bool resumeWaiters)
        {
            m_Done = true;
            m_Stack.Clear();
            if (m_Waiters == null)
            {
                return;
            }
            List<Coroutine> waiters = m_Waiters;
            m_Waiters = null;
            foreach (Coroutine waiter in waiters)
            {
                if (waiter.m_Done)
                {
                    continue;
                }
                if (resumeWaiters && waiter.m_Owner != null && waiter.m_Owner.IsAlive)
                {
                    waiter.Step();
                }
                else
                {
                    // A stopped coroutine lets its waiters go on at the next frame.
                    waiter.m_Kind = WaitKind.NextFrame;
                }
            }
        }
    }
}
