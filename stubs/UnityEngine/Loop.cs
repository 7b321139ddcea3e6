// Stand-in for the Unity engine (UnityEngine): the frame loop (driven by the host), time, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)EngineLoop.Now;
        /// <summary>
        /// Unlike Unity, this stub has no real clock and no Time.timeScale: deltaTime is just the
        /// dt handed to EngineLoop.Step, and nothing scales it or the WaitForSeconds waits.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal object wait;
        internal double until;
        internal int frame;
    }

    public static class EngineLoop
    {
        // Exceptions caught in Awake/Start/Update/LateUpdate/OnDestroy, coroutines and Invoke.
        public static readonly List<string> Errors = new List<string>();

        internal enum Hook { Awake, Start, Update, LateUpdate, OnDestroy }
        static readonly string[] HookNames = Enum.GetNames(typeof(Hook));
        static readonly Dictionary<Type, MethodInfo[]> s_hooks = new Dictionary<Type, MethodInfo[]>();

        sealed class Invocation { public MonoBehaviour owner; public string name; public MethodInfo method; public double at; public float repeat; public bool dead; }

        internal static double Now;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly List<Invocation> s_invokes = new List<Invocation>();

        public static void Run(float seconds, float dt = 0.1f)
        {
            for (int i = 0, n = (int)Math.Ceiling(seconds / dt - 1e-4); i < n; i++) Step(dt);
        }

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Now += dt;
            Time.frameCount++;
            Behaviours.RemoveAll(m => m._destroyed);
            MonoBehaviour[] mbs = Behaviours.ToArray();
            foreach (MonoBehaviour m in mbs)
                if (!m._destroyed && m._awoken && !m._started && m.isActiveAndEnabled) { m._started = true; Call(m, Hook.Start); }
            foreach (MonoBehaviour m in mbs)
                if (!m._destroyed && m._started && m.isActiveAndEnabled) Call(m, Hook.Update);
            foreach (Coroutine c in s_routines.ToArray()) Resume(c);
            s_routines.RemoveAll(c => c.done);
            foreach (Invocation i in s_invokes.ToArray()) Fire(i);
            s_invokes.RemoveAll(i => i.dead);
            foreach (MonoBehaviour m in mbs)
                if (!m._destroyed && m._started && m.isActiveAndEnabled) Call(m, Hook.LateUpdate);
        }

        static void Report(string where, Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            string s = where + ": " + e;
            Console.Error.WriteLine(s);
            Errors.Add(s);
        }

        // Instance method without parameters, private or public, on the type or its base classes.
        static MethodInfo Find(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static void Invoke(MonoBehaviour m, MethodInfo method)
        {
            try
            {
                // An IEnumerator-returning Start (or invoked method) runs as a coroutine, as in Unity.
                if (method.Invoke(m, null) is IEnumerator e && m.gameObject.activeInHierarchy) StartCoroutine(m, e);
            }
            catch (Exception e) { Report(m.GetType().Name + "." + method.Name, e); }
        }

        internal static void Call(MonoBehaviour m, Hook h)
        {
            Type t = m.GetType();
            if (!s_hooks.TryGetValue(t, out MethodInfo[] a)) s_hooks[t] = a = HookNames.Select(n => Find(t, n)).ToArray();
            if (a[(int)h] != null) Invoke(m, a[(int)h]);
        }

        // Coroutines: the first MoveNext runs at once; yielded IEnumerators run nested to completion.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { owner = owner };
            // Unity logs this error and returns null from StartCoroutine, but this stub logs it
            // and hands back a Coroutine already marked done.
            if (!owner.gameObject.activeInHierarchy)
            {
                Report("StartCoroutine", new InvalidOperationException("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"));
                c.done = true;
                return c;
            }
            c.stack.Push(routine);
            s_routines.Add(c);
            Advance(c);
            return c;
        }

        static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (!Object.Alive(c.owner) || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            bool ready = c.wait switch
            {
                WaitForSeconds _ => Time.frameCount > c.frame && Now >= c.until - 1e-6,
                Coroutine other => other.done,
                _ => Time.frameCount > c.frame,
            };
            if (ready) Advance(c);
        }

        static void Advance(Coroutine c)
        {
            while (!c.done && c.stack.Count > 0)
            {
                IEnumerator e = c.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Report("Coroutine of " + c.owner.GetType().Name, x); break; }
                if (!more) { c.stack.Pop(); continue; }
                object y = e.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                c.frame = Time.frameCount;
                if (y is WaitForSeconds w) c.until = Now + w.seconds;
                return;
            }
            c.done = true;
        }

        internal static void Schedule(MonoBehaviour owner, string name, float time, float repeat)
        {
            MethodInfo m = Find(owner.GetType(), name);
            if (m == null) { Report("Invoke", new MissingMethodException("Trying to Invoke method: " + owner.GetType().Name + "." + name + " couldn't be called.")); return; }
            s_invokes.Add(new Invocation { owner = owner, name = name, method = m, at = Now + time, repeat = repeat });
        }

        static void Fire(Invocation i)
        {
            while (!i.dead)
            {
                if (!Object.Alive(i.owner)) { i.dead = true; return; }
                if (Now < i.at - 1e-6) return;
                if (i.repeat > 0f) i.at += i.repeat; else i.dead = true;
                Invoke(i.owner, i.method);
            }
        }

        internal static void Cancel(MonoBehaviour owner, string name)
        {
            foreach (Invocation i in s_invokes) if (ReferenceEquals(i.owner, owner) && i.name == name) i.dead = true;
            s_invokes.RemoveAll(i => i.dead);
        }

        internal static bool Pending(MonoBehaviour owner, string name) =>
            s_invokes.Any(i => !i.dead && ReferenceEquals(i.owner, owner) && i.name == name);
    }
}
