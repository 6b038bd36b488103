// Stand-in for the engine's player loop: component messages found by name (Awake, OnEnable, Start,
// Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy), copies of objects, the simulated clock
// and the frame loop that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<Behaviour> awake = new List<Behaviour>();

        internal static void Send(object target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }

        private static int Order(Behaviour b) =>
            b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        // Awake once the object is active, then OnEnable while the behaviour is enabled.
        internal static void Wake(Component component)
        {
            if (!(component is Behaviour b) || !b || !b.gameObject.activeInHierarchy) return;
            if (!b.awoken)
            {
                b.awoken = true;
                int order = Order(b), at = awake.Count;
                while (at > 0 && Order(awake[at - 1]) > order) at--;
                awake.Insert(at, b);
                Send(b, "Awake");
            }
            if (b && b.enabled && !b.enableSent && b.gameObject.activeInHierarchy)
            {
                b.enableSent = true;
                Send(b, "OnEnable");
            }
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enableSent) return;
            b.enableSent = false;
            Send(b, "OnDisable");
        }

        // Sends the messages that a change of activeInHierarchy calls for.
        internal static void Refresh(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (Transform t in go.transform.SelfAndDescendants())
                foreach (Component c in t.gameObject.components.ToArray())
                    if (!(c is Behaviour b)) continue;
                    else if (now) Wake(b);
                    else { Disable(b); Coroutine.StopAll(b as MonoBehaviour); }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.transform.parent) go.transform.Detach();
            else SceneManager.Move(go, null);
            foreach (Transform t in go.transform.SelfAndDescendants().Reverse())
            {
                foreach (Component c in t.gameObject.components.ToArray()) Release(c);
                t.gameObject.destroyed = true;
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is Transform) throw new InvalidOperationException("Destroying the transform component is not allowed.");
            Release(c);
            c.gameObject.components.Remove(c);
        }

        private static void Release(Component c)
        {
            if (c is Behaviour b)
            {
                Disable(b);
                if (b.awoken) Send(b, "OnDestroy");
                awake.Remove(b);
            }
            c.destroyed = true;
        }

        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Shell(original, null, map);
            foreach (var pair in map)
                if (pair.Key is Component source && !(source is Transform)) CopyFields(pair.Value, source, map);
            copy.name = original.name + "(Clone)";
            SceneManager.Move(copy, SceneManager.active);
            Refresh(copy, false);
            return copy;
        }

        private static GameObject Shell(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, true) { layer = original.layer };
            if (!original.activeSelf) go.SetActive(false);
            map[original] = go;
            map[original.transform] = go.transform;
            if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || !c) continue;
                var component = (Component)Activator.CreateInstance(c.GetType(), true);
                component.gameObject = go;
                go.components.Add(component);
                map[c] = component;
            }
            for (int i = 0; i < original.transform.childCount; i++)
                Shell(original.transform.GetChild(i).gameObject, go.transform, map);
            return go;
        }

        // Copies serialized state the way the engine does: arrays and lists are copied, and
        // references into the copied hierarchy point at the copies.
        internal static void CopyFields(object target, object source, Dictionary<Object, Object> map)
        {
            if (target is Behaviour b) b.enabled = ((Behaviour)source).enabled;
            // Copies every field not marked NonSerialized, private ones too. Unity's Instantiate
            // copies only serialized fields: public ones, and private ones marked SerializeField.
            for (Type t = target.GetType(); t != typeof(Component) && t != typeof(Behaviour) &&
                 t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                             BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && !field.IsInitOnly)
                        field.SetValue(target, Remap(field.GetValue(source), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map != null && map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // A plain class instance is shared between the original and the copy. Unity's
            // Instantiate gives the copy its own instance of a Serializable class field.
            return value;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private bool done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in running) if (ReferenceEquals(c.owner, owner)) c.done = true;
        }

        internal static void StepAll()
        {
            foreach (Coroutine c in running.ToArray()) c.Step();
            running.RemoveAll(c => c.done);
        }

        private bool Waiting(object wait)
        {
            switch (wait)
            {
                case CustomYieldInstruction custom: return custom.keepWaiting;
                case AsyncOperation operation: return !operation.isDone;
                case Coroutine nested: return !nested.done;
                // WaitForEndOfFrame falls through to here, so the routine resumes in the next
                // frame's coroutine pass after Update. Unity resumes it at the end of the current
                // frame.
                default: return false;
            }
        }

        // Runs the routine to its next yield; a nested enumerator runs inside it.
        private void Step()
        {
            if (done || !owner || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (waiting != null && Waiting(waiting)) return;
            waiting = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!moved) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (current != null && Waiting(current)) waiting = current;
                return;
            }
            done = true;
        }
    }

    public static class Time
    {
        // Each frame advances the clock by this fixed step, whatever the wall clock does.
        internal const float Step = .02f;
        private static double scaledTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// Unlike Unity's wall clock, this counts only frames; for example, 500 frames read as 10
        /// seconds.
        /// </summary>
        public static float realtimeSinceStartup => (float)((double)frameCount * Step);
        public static float time => (float)scaledTime;
        public static float deltaTime => Step * timeScale;

        internal static void Advance()
        {
            frameCount++;
            scaledTime += deltaTime;
        }
    }

    /// <summary>The frame loop of the player, which the host program drives.</summary>
    public static class EngineLoop
    {
        public static void Frame()
        {
            Time.Advance();
            Behaviour[] behaviours = Lifecycle.awake.ToArray();
            // FixedUpdate runs exactly once per frame. Unity runs it zero or more times per frame,
            // paced by the fixed timestep.
            Run(behaviours, "FixedUpdate");
            foreach (Behaviour b in behaviours)
                if (b && b.isActiveAndEnabled && !b.started) { b.started = true; Lifecycle.Send(b, "Start"); }
            Run(behaviours, "Update");
            Coroutine.StepAll();
            Run(behaviours, "LateUpdate");
            SceneManager.FinishLoads();
        }

        private static void Run(Behaviour[] behaviours, string message)
        {
            foreach (Behaviour b in behaviours)
                if (b && b.isActiveAndEnabled && b.started) Lifecycle.Send(b, message);
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static event Action quitting;

        /// <summary>The code passed to Quit; null while the player runs.</summary>
        public static int? exitCode { get; private set; }

        public static void Quit(int code)
        {
            // Here Quit only records the code and raises quitting. Frames keep running until the
            // host program sees exitCode, whereas Unity's player shuts down.
            if (exitCode != null) return;
            exitCode = code;
            quitting?.Invoke();
        }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] " + exception);
    }
}
