// Engine stand-in: coroutines and the yield instructions. A coroutine runs at once up to its first
// yield, then resumes on the frame loop: after Update for null, a delay, a nested routine,
// another Coroutine or an AsyncOperation, at the end of the frame for WaitForEndOfFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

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

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Engine.Realtime + waitTime;
                if (Engine.Realtime < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        private volatile bool m_Done;
        public bool isDone => m_Done;
        /// <summary>
        /// Progress here jumps from 0 straight to 1 when the operation completes, unlike Unity,
        /// which reports the values in between.
        /// </summary>
        public virtual float progress => m_Done ? 1f : 0f;
        /// <summary>
        /// The frame loop completes a pending scene load without reading this flag, unlike Unity,
        /// which holds the load at 0.9 progress until the flag is set to true.
        /// </summary>
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            m_Done = true;
            completed?.Invoke(this);
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Running.Add(co);
            Step(co);
            return co;
        }

        internal static void Clear() => Running.Clear();

        internal static void Stop(Coroutine co)
        {
            co.m_Done = true;
            Running.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in Running.Where(c => c.m_Owner == (object)owner && c.m_Root == routine).ToList()) Stop(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine co in Running.Where(c => c.m_Owner == (object)owner).ToList()) Stop(co);
        }

        /// <summary>Resumes the coroutines whose wait is over; endOfFrame picks WaitForEndOfFrame ones.</summary>
        internal static void Tick(bool endOfFrame)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed) { Stop(co); continue; }
                if ((co.m_Waiting is WaitForEndOfFrame) != endOfFrame) continue;
                if (!Ready(co)) continue;
                Step(co);
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (co.m_Waiting is WaitForEndOfFrame) return true;
            if (co.m_LastFrame == Time.frameCount) return false;
            switch (co.m_Waiting)
            {
                case WaitForSeconds _:
                    return Time.time >= co.m_WaitUntil;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation op:
                    return op.isDone;
                default:
                    return true;
            }
        }

        private static void Step(Coroutine co)
        {
            co.m_LastFrame = Time.frameCount;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(co);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Stop(co); return; }
                    continue;
                }
                object y = top.Current;
                co.m_Waiting = y;
                switch (y)
                {
                    case IEnumerator nested:
                        co.m_Stack.Push(nested);
                        continue;
                    case Coroutine other when other.m_Done:
                        continue;
                    case AsyncOperation op when op.isDone:
                        return;
                    case WaitForSeconds wait:
                        co.m_WaitUntil = Time.time + wait.m_Seconds;
                        return;
                    default:
                        return;
                }
            }
        }
    }
}
