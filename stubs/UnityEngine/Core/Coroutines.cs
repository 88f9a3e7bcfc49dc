// Stand-in for UnityEngine (coroutines and yield instructions): see the README.md at the repository root.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator routine;
        internal object wait;
        internal float resumeAt;
        internal int yieldFrame;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; stack.Push(routine); }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>Base of every asynchronous operation. Subclasses in the stand-in either call Complete()
    /// or override isDone/progress; coroutines poll isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        public virtual bool isDone => done;
        /// <summary>
        /// Progress jumps straight from 0 to 1 when Complete runs in this stub, whereas Unity
        /// reports intermediate values while an operation such as a scene load is under way.
        /// </summary>
        public virtual float progress => done ? 1f : 0f;
        internal void Complete() => done = true;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> all = new List<Coroutine>();
        static readonly object NextFrame = new object(), EndOfFrameWait = new object();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("Coroutine routine is null"); return null; }
            if (!owner.gameObject.activeInHierarchy || owner.dying || owner.destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine(owner, routine);
            all.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in all.ToList())
                if (c.owner == (object)owner && (co == null || c == co) && (routine == null || c.routine == routine)) Finish(c);
        }

        static void Finish(Coroutine co) { co.done = true; all.Remove(co); }

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Engine.LogException(e); Finish(co); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co); // a coroutine waiting for this one resumes at once, as in Unity
                        foreach (var w in all.Where(w => w.wait == co).ToList()) Step(w);
                        return;
                    }
                    continue;
                }
                var y = top.Current;
                co.yieldFrame = Time.frameCount;
                switch (y)
                {
                    case WaitForSeconds w: co.wait = w; co.resumeAt = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: co.wait = EndOfFrameWait; return;
                    case Coroutine _: case AsyncOperation _: co.wait = y; return;
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    default: co.wait = NextFrame; return;
                }
            }
        }

        static bool Ready(Coroutine co)
        {
            if (co.yieldFrame >= Time.frameCount) return false;
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.time >= co.resumeAt;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return co.wait == NextFrame;
            }
        }

        internal static void Tick()
        {
            foreach (var co in all.ToList())
            {
                if (co.done || co.wait == EndOfFrameWait) continue;
                bool ready;
                try { ready = Ready(co); } catch (Exception e) { Engine.LogException(e); Finish(co); continue; }
                if (ready) Step(co);
            }
        }

        internal static void EndOfFrame()
        {
            foreach (var co in all.Where(c => c.wait == EndOfFrameWait).ToList()) if (!co.done) Step(co);
        }
    }
}
