// Stand-in for UnityEngine.AsyncOperation and ResourceRequest: operations that the frame loop advances at the end
// of each frame until they are done; a coroutine yielding one waits for isDone.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private static readonly List<AsyncOperation> s_Pending = new List<AsyncOperation>();

        private Action<AsyncOperation> m_Completed;
        internal int m_StartFrame;
        internal bool m_IsDone;
        internal float m_Progress;

        public bool isDone
        {
            get { return m_IsDone; }
        }

        public float progress
        {
            get { return m_Progress; }
        }

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        // Raised once when the operation is done; a handler added after that is called at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove { m_Completed -= value; }
        }

        // Puts the operation on the frame loop's list; Advance is called at the end of each frame until it is done.
        internal void Begin()
        {
            // Started between frames, it belongs to the coming frame.
            m_StartFrame = Engine.IsInFrame ? Time.frameCount : Time.frameCount + 1;
            s_Pending.Add(this);
        }

        internal virtual void Advance()
        {
            Complete();
        }

        internal void Complete()
        {
            if (m_IsDone)
            {
                return;
            }
            m_IsDone = true;
            m_Progress = 1f;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers != null)
            {
                try
                {
                    handlers(this);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void ProcessPending()
        {
            foreach (AsyncOperation operation in s_Pending.ToArray())
            {
                if (!operation.m_IsDone)
                {
                    operation.Advance();
                }
            }
            s_Pending.RemoveAll(o => o.m_IsDone);
        }

        internal static void ResetPending()
        {
            s_Pending.Clear();
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;

        public Object asset
        {
            get { return m_Asset; }
        }
    }
}
