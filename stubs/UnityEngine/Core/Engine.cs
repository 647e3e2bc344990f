// Stand-in for the Unity engine (UnityEngine): the player loop (Engine.Step, stand-in only), messages, activation, coroutines,
// deferred destruction, Time, yield instructions and AsyncOperation.
// For the other stand-ins (internal): Engine.Post(action) runs at the start of the next frame; AsyncOperation.Complete() finishes
// an operation; Engine.Send(go, "OnTriggerEnter", collider) sends a one-argument message to every component of go;
// Engine.AfterFixedStep runs after each fixed step's FixedUpdate messages (physics), Engine.BeforeUpdate before Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static class Engine
    {
        sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy;
            public bool Frame;
        }

        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Custom = new Dictionary<(Type, string), MethodInfo>();
        static readonly List<Component> s_Live = new List<Component>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double due)> s_DestroyQueue = new List<(Object, double)>();
        static List<Action> s_Posted = new List<Action>();
        static bool s_InFrame;
        static long s_Seq;

        internal static event Action AfterFixedStep, BeforeUpdate;

        // Stand-in only: one frame of the player loop.
        public static void Step(float deltaSeconds)
        {
            if (s_InFrame) throw new InvalidOperationException("Engine.Step cannot be called from inside a frame.");
            s_InFrame = true;
            try
            {
                Time.Advance(Math.Max(0f, deltaSeconds));
                var posted = s_Posted;
                s_Posted = new List<Action>();
                foreach (var a in posted) Guard(a);
                while (Time.fixedDeltaTime > 0f && Time.s_Fixed + Time.fixedDeltaTime <= Time.s_Time + 1e-7)
                {
                    Time.s_Fixed += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try
                    {
                        RunStarts();
                        Broadcast(m => m.FixedUpdate);
                        Guard(AfterFixedStep);
                        Resume(co => co.m_Kind == Wait.Fixed);
                    }
                    finally { Time.s_InFixed = false; }
                }
                Guard(BeforeUpdate);
                RunStarts();
                Broadcast(m => m.Update);
                Resume(co => co.m_Frame < Time.frameCount && (co.m_Kind == Wait.Frame
                    || (co.m_Kind == Wait.Seconds && Time.s_Time >= co.m_Until)
                    || (co.m_Kind == Wait.Async && ((AsyncOperation)co.m_WaitOn).isDone)
                    || (co.m_Kind == Wait.Routine && ((Coroutine)co.m_WaitOn).m_Done)));
                Broadcast(m => m.LateUpdate);
                // This stub calls OnGUI once per frame, whereas Unity calls it once for each GUI
                // event, such as layout and repaint.
                Broadcast(m => m.OnGUI);
                Resume(co => co.m_Kind == Wait.EndOfFrame);
                ProcessDestroyQueue();
                s_Live.RemoveAll(c =>
                {
                    bool drop = c.m_Destroyed || !c.m_OnEnabled;
                    if (drop) c.m_InLive = false;
                    return drop;
                });
                s_Coroutines.RemoveAll(co => co.m_Done);
            }
            finally { s_InFrame = false; }
        }

        // Stand-in only: steps ceil(seconds / frameSeconds) frames of frameSeconds each.
        public static void Run(float seconds, float frameSeconds = 1f / 30f)
        {
            if (frameSeconds <= 0f) throw new ArgumentOutOfRangeException(nameof(frameSeconds));
            int frames = (int)Math.Ceiling(seconds / frameSeconds - 1e-4);
            for (int i = 0; i < frames; i++) Step(frameSeconds);
        }

        internal static void Post(Action action) => s_Posted.Add(action);

        static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- messages ----

        static bool IsStop(Type t) => t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)
            || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);

        internal static MethodInfo FindMessage(Type type, string name, Type arg)
        {
            for (var t = type; t != null && !IsStop(t); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsAbstract || m.ContainsGenericParameters) continue;
                    var ps = m.GetParameters();
                    if (arg == null ? ps.Length == 0 : ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(arg)) return m;
                }
            return null;
        }

        static Messages MessagesFor(Type t)
        {
            if (s_Messages.TryGetValue(t, out var m)) return m;
            m = new Messages
            {
                Awake = FindMessage(t, "Awake", null), OnEnable = FindMessage(t, "OnEnable", null), Start = FindMessage(t, "Start", null),
                Update = FindMessage(t, "Update", null), LateUpdate = FindMessage(t, "LateUpdate", null),
                FixedUpdate = FindMessage(t, "FixedUpdate", null), OnGUI = FindMessage(t, "OnGUI", null),
                OnDisable = FindMessage(t, "OnDisable", null), OnDestroy = FindMessage(t, "OnDestroy", null)
            };
            m.Frame = m.Start != null || m.Update != null || m.LateUpdate != null || m.FixedUpdate != null || m.OnGUI != null;
            return s_Messages[t] = m;
        }

        internal static object Call(Object target, MethodInfo m, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args != null && args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
            return null;
        }

        // Sends a one-argument message (e.g. OnTriggerEnter(Collider)) to every live component of go that has it.
        internal static void Send(GameObject go, string message, object arg)
        {
            if (go is null || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !c.m_Awoken) continue;
                var key = (c.GetType(), message + "/" + arg?.GetType().FullName);
                if (!s_Custom.TryGetValue(key, out var m)) s_Custom[key] = m = FindMessage(c.GetType(), message, arg?.GetType() ?? typeof(object));
                var r = Call(c, m, arg);
                if (r is IEnumerator e && c is MonoBehaviour mb && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
        }

        static void Broadcast(Func<Messages, MethodInfo> pick)
        {
            foreach (var c in s_Live.ToArray())
            {
                if (c.m_Destroyed || !c.m_OnEnabled || !c.m_Started) continue;
                var m = pick(MessagesFor(c.GetType()));
                if (m != null) Call(c, m);
            }
        }

        static void RunStarts()
        {
            foreach (var c in s_Live.ToArray())
            {
                if (c.m_Destroyed || !c.m_OnEnabled || c.m_Started) continue;
                c.m_Started = true;
                var r = Call(c, MessagesFor(c.GetType()).Start);
                if (r is IEnumerator e && c is MonoBehaviour mb && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
        }

        // ---- object model ----

        internal static Component CreateComponent(Type type, GameObject go)
        {
            var c = (Component)FormatterServices.GetUninitializedObject(type);
            c.m_GameObject = go;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { ctor?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            c.RegisterObject();
            return c;
        }

        internal static bool IsLive(GameObject go)
        {
            if (go is null || go.m_Destroyed || !go.activeInHierarchy) return false;
            var scene = go.RootScene;
            return scene != null && !scene.Building;
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_EnabledFlag;

        // Brings every component under go in line with whether go is live (active in a loaded scene): Awake/OnEnable or OnDisable.
        internal static void Refresh(GameObject go)
        {
            if (go is null || go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || !ReferenceEquals(c.m_GameObject, go)) continue;
                if (IsLive(go)) Activate(c);
                else Deactivate(c);
            }
            foreach (var child in go.transform.m_Children.ToArray())
                if (ReferenceEquals(child.m_Parent, go.transform)) Refresh(child.m_GameObject);
        }

        internal static void Activate(Component c)
        {
            if (c.m_Destroyed) return;
            var m = MessagesFor(c.GetType());
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Call(c, m.Awake);
                if (c.m_Destroyed || !IsLive(c.m_GameObject)) return;
            }
            if (c.m_OnEnabled || !IsEnabled(c)) return;
            c.m_OnEnabled = true;
            if (m.Frame && !c.m_InLive) { c.m_InLive = true; s_Live.Add(c); }
            Call(c, m.OnEnable);
        }

        internal static void Disable(Component c)
        {
            if (!c.m_OnEnabled) return;
            c.m_OnEnabled = false;
            Call(c, MessagesFor(c.GetType()).OnDisable);
        }

        static void Deactivate(Component c)
        {
            Disable(c);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal static void QueueDestroy(Object obj, float t) => s_DestroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, t)));

        static void ProcessDestroyQueue()
        {
            for (int pass = 0; pass < 16 && s_DestroyQueue.Count > 0; pass++)
            {
                var due = s_DestroyQueue.FindAll(e => e.due <= Time.s_Time + 1e-7);
                if (due.Count == 0) return;
                s_DestroyQueue.RemoveAll(e => e.due <= Time.s_Time + 1e-7);
                foreach (var e in due) DestroyNow(e.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DisableTree(go);
                    DestroyTree(go);
                    var t = go.transform;
                    if (t.m_Parent is null) go.m_Scene?.Roots.Remove(go);
                    else t.m_Parent.m_Children.Remove(t);
                    break;
                case Transform tr:
                    Debug.LogError("Can't destroy Transform component of '" + tr.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    Deactivate(c);
                    if (c.m_Awoken) Call(c, MessagesFor(c.GetType()).OnDestroy);
                    c.MarkDestroyed();
                    c.m_GameObject?.m_Components.Remove(c);
                    break;
                default:
                    if (obj is ScriptableObject) { Call(obj, FindMessage(obj.GetType(), "OnDisable", null)); Call(obj, FindMessage(obj.GetType(), "OnDestroy", null)); }
                    obj.MarkDestroyed();
                    break;
            }
        }

        static void DisableTree(GameObject go)
        {
            foreach (var c in go.m_Components.ToArray()) if (!c.m_Destroyed) Deactivate(c);
            foreach (var ch in go.transform.m_Children.ToArray()) DisableTree(ch.m_GameObject);
        }

        static void DestroyTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                if (c.m_Awoken) Call(c, MessagesFor(c.GetType()).OnDestroy);
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c.MarkDestroyed();
            }
            foreach (var ch in go.transform.m_Children.ToArray()) DestroyTree(ch.m_GameObject);
            go.MarkDestroyed();
        }

        // ---- coroutines ----

        internal enum Wait { None, Frame, Seconds, Fixed, EndOfFrame, Routine, Async }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Add(routine);
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner?.m_Coroutines.Remove(co);
            if (!co.m_Running) DisposeStack(co);
            ResumeWaiters(co);
        }

        static void DisposeStack(Coroutine co)
        {
            for (int i = co.m_Stack.Count - 1; i >= 0; i--)
            {
                try { (co.m_Stack[i] as IDisposable)?.Dispose(); }
                catch (Exception e) { Debug.LogException(e, co.m_Owner); }
            }
            co.m_Stack.Clear();
        }

        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack[co.m_Stack.Count - 1];
                bool more, failed = false;
                object cur = null;
                co.m_Running = true;
                try
                {
                    more = top.MoveNext();
                    if (more) cur = top.Current;
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_Owner);
                    more = false;
                    failed = true;
                }
                finally { co.m_Running = false; }
                if (co.m_Done) { DisposeStack(co); return; }
                if (failed)
                {
                    co.m_Stack.RemoveAt(co.m_Stack.Count - 1);
                    StopCoroutine(co);
                    return;
                }
                if (!more)
                {
                    if (co.m_Stack.Count > 0) co.m_Stack.RemoveAt(co.m_Stack.Count - 1);
                    if (co.m_Stack.Count > 0) continue;
                    co.m_Done = true;
                    co.m_Owner?.m_Coroutines.Remove(co);
                    ResumeWaiters(co);
                    return;
                }
                co.m_WaitOn = null;
                co.m_Frame = Time.frameCount;
                co.m_Seq = s_Seq;
                switch (cur)
                {
                    case null: co.m_Kind = Wait.Frame; return;
                    case WaitForSeconds w: co.m_Kind = Wait.Seconds; co.m_Until = Time.s_Time + w.m_Seconds; return;
                    case WaitForFixedUpdate _: co.m_Kind = Wait.Fixed; return;
                    case WaitForEndOfFrame _: co.m_Kind = Wait.EndOfFrame; return;
                    case Coroutine other:
                        if (other.m_Done) { co.m_Kind = Wait.Frame; return; }
                        co.m_Kind = Wait.Routine;
                        co.m_WaitOn = other;
                        other.m_Waiters.Add(co);
                        return;
                    case AsyncOperation op: co.m_Kind = Wait.Async; co.m_WaitOn = op; return;
                    case IEnumerator nested: co.m_Stack.Add(nested); continue;
                    default: co.m_Kind = Wait.Frame; return;
                }
            }
        }

        static void ResumeWaiters(Coroutine co)
        {
            var waiters = co.m_Waiters.ToArray();
            co.m_Waiters.Clear();
            foreach (var w in waiters)
                if (!w.m_Done && w.m_Kind == Wait.Routine && ReferenceEquals(w.m_WaitOn, co)) Advance(w);
        }

        static void Resume(Func<Coroutine, bool> ready)
        {
            long phase = ++s_Seq;
            foreach (var co in s_Coroutines.ToArray())
                if (!co.m_Done && co.m_Seq < phase && ready(co)) Advance(co);
        }
    }

    public static class Time
    {
        internal static double s_Time, s_Unscaled, s_Fixed;
        internal static float s_Delta, s_UnscaledDelta, s_Smooth;
        internal static bool s_InFixed;
        /// <summary>
        /// The scale stays 1 because this stub has no public Time.timeScale, unlike Unity, where
        /// setting it scales deltaTime and time.
        /// </summary>
        static float s_TimeScale = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            s_UnscaledDelta = dt;
            s_Unscaled += dt;
            s_Delta = Math.Min(dt, maximumDeltaTime) * s_TimeScale;
            s_Time += s_Delta;
            s_Smooth = frameCount == 1 ? s_Delta : s_Smooth + (s_Delta - s_Smooth) * 0.2f;
        }

        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_InFixed ? s_Fixed : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_Delta;
        public static float unscaledTime => (float)s_Unscaled;
        public static float unscaledDeltaTime => s_UnscaledDelta;
        /// <summary>
        /// Here realtimeSinceStartup equals unscaledTime, the sum of Step deltas, so it only moves
        /// between frames; Unity's reads the real clock and also moves within a frame.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Unscaled;
        public static double realtimeSinceStartupAsDouble => s_Unscaled;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly List<IEnumerator> m_Stack = new List<IEnumerator>(2);
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();
        internal Engine.Wait m_Kind;
        internal object m_WaitOn;
        internal double m_Until;
        internal int m_Frame;
        internal long m_Seq;
        internal bool m_Done, m_Running;

        internal Coroutine() { }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1; }
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority and a completed event, none of which this
    /// stub has; allowSceneActivation is stored, but no code here reads it.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public bool allowSceneActivation { get; set; } = true;

        // For the stand-ins: marks the operation done.
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
        }
    }
}
