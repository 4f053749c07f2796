/*
 * Stand-in for Unity's Behaviour and MonoBehaviour: enabled state, coroutines with their yield instructions,
 * Invoke/InvokeRepeating by name, and the scheduler that steps them each frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        [NonSerialized] internal bool awoken, enableCalled;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (!awoken || go == null || !go.Live) return;
                if (value) Scene.Wake(this);
                else if (enableCalled)
                {
                    enableCalled = false;
                    Messages.Send(this, "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledSelf && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (go == null || !go.activeInHierarchy || destroyed)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            Routines.list.Add(co);
            Routines.Step(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void StopAllCoroutines() => Routines.StopAll(this);

        public void Invoke(string methodName, float time) => Routines.Invoke(this, methodName, time, -1);

        public void InvokeRepeating(string methodName, float time, float repeatRate) => Routines.Invoke(this, methodName, time, repeatRate);

        public void CancelInvoke() => Routines.invokes.RemoveAll(i => i.target == this);

        public static void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, endOfFrame;
        internal Func<bool> ready;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// In Unity, WaitForSecondsRealtime and WaitUntil derive from CustomYieldInstruction, which is
    /// itself an IEnumerator. Here both are plain YieldInstructions that Wait turns into a ready
    /// check, so code that treats them as IEnumerator behaves differently.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitUntil : YieldInstruction
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }

    static class Routines
    {
        internal static readonly List<Coroutine> list = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();

        internal class Invocation
        {
            internal MonoBehaviour target;
            internal string method;
            internal float at, repeat;
        }

        // Runs the coroutine up to its next wait; a yielded IEnumerator runs nested inside the same handle.
        internal static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    break;
                }
                if (co.done) break;
                if (!moved)
                {
                    co.stack.Pop();
                    co.done = co.stack.Count == 0;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                Wait(co, y);
                return;
            }
        }

        static void Wait(Coroutine co, object y)
        {
            co.endOfFrame = y is WaitForEndOfFrame;
            int frame = Time.frameCount;
            switch (y)
            {
                case WaitForSeconds w:
                    float t = Time.time + w.seconds;
                    co.ready = () => Time.time >= t;
                    break;
                case WaitForSecondsRealtime r:
                    float rt = Time.realtimeSinceStartup + r.seconds;
                    co.ready = () => Time.realtimeSinceStartup >= rt;
                    break;
                case WaitUntil u:
                    co.ready = u.predicate;
                    break;
                case Coroutine other:
                    co.ready = () => other.done;
                    break;
                default:
                    co.ready = () => Time.frameCount > frame;
                    break;
            }
        }

        internal static void Run(bool endOfFrame)
        {
            foreach (var co in list.ToArray())
            {
                if (co.done || co.endOfFrame != endOfFrame) continue;
                bool go;
                try
                {
                    go = endOfFrame || co.ready();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    continue;
                }
                if (go) Step(co);
            }
            list.RemoveAll(c => c.done);
        }

        internal static void StopAll(MonoBehaviour m)
        {
            foreach (var co in list)
                if (co.owner == m) co.done = true;
        }

        internal static void Invoke(MonoBehaviour m, string method, float time, float repeat)
        {
            if (Messages.Find(m.GetType(), method) == null)
                Debug.LogError($"Trying to Invoke method: {m.GetType().Name}.{method} couldn't be called.");
            else invokes.Add(new Invocation { target = m, method = method, at = Time.time + time, repeat = repeat });
        }

        internal static void RunInvokes()
        {
            invokes.RemoveAll(i => i.target.destroyed);
            foreach (var i in invokes.ToArray())
            {
                if (Time.time < i.at || i.target.destroyed) continue;
                if (i.repeat > 0) i.at += i.repeat;
                else invokes.Remove(i);
                Messages.Send(i.target, i.method);
            }
        }

        internal static void ResetStatics()
        {
            list.Clear();
            invokes.Clear();
        }
    }
}
