// Stand-in for Unity's player loop and its static services (Time, Screen, Application, Cursor,
// Resources, Random, Debug). The host drives frames with Engine.Step; one frame runs pending
// Start, FixedUpdate, Update, coroutines, LateUpdate, audio playback, OnGUI (Layout, input,
// Repaint) and then the timed Destroy calls that are due.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> objects = new();
        private static readonly List<Coroutine> coroutines = new();
        private static readonly List<(Object target, float due)> pendingDestroys = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private static bool lastLeft;
        private static Vector2 lastMouse;

        /// <summary>Exceptions thrown by behaviours and coroutines, as Unity would log them.</summary>
        public static readonly List<Exception> Exceptions = new();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static IEnumerable<GameObject> AllObjects() => objects.ToArray().Where(g => g);

        /// <summary>Destroys every object and resets time, input and the screen: a fresh process.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            objects.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            Exceptions.Clear();
            Time.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            Application.isFocused = true;
            Application.OpenedUrls.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            AudioListener.pause = false;
            Networking.UnityWebRequest.Latency = 0f;
            Mouse.current = new Mouse();
            GUI.Drawn.Clear();
            GUIUtility.hotControl = 0;
            Resources.Clear();
            lastLeft = false;
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Networking.UnityWebRequest.CompletePending();
            foreach (var b in LiveBehaviours()) if (!b.started && b.isActiveAndEnabled) { b.started = true; CallMessage(b, "Start"); }
            // FixedUpdate runs exactly once per Step whatever deltaTime is, unlike Unity, which
            // runs it zero or more times per frame on a fixed timestep.
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "FixedUpdate");
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "Update");
            foreach (var c in coroutines.ToArray()) Resume(c);
            coroutines.RemoveAll(c => c.done);
            foreach (var b in LiveBehaviours()) if (b.started && b.isActiveAndEnabled) CallMessage(b, "LateUpdate");
            foreach (var source in Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                source.Advance(Time.deltaTime);
            RunGui();
            foreach (var entry in pendingDestroys.ToArray())
                if (entry.due <= Time.time + 1e-5f) { pendingDestroys.Remove(entry); if (entry.target) entry.target.DestroyNow(); }
        }

        private static Behaviour[] LiveBehaviours()
            => AllObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.ComponentList.OfType<Behaviour>()).Where(b => b.awoken && b).ToArray();

        private static void RunGui()
        {
            var behaviours = LiveBehaviours().Where(b => b.isActiveAndEnabled && FindMessage(b.GetType(), "OnGUI") != null).ToArray();
            var events = new List<Event> { new Event { type = EventType.Layout } };
            Mouse mouse = Mouse.current;
            if (mouse != null && Application.isFocused)
            {
                bool left = mouse.leftButton.isPressed;
                Vector2 position = mouse.position.ReadValue();
                // Only the left button makes events here, and right or middle clicks send none,
                // unlike Unity.
                if (left && !lastLeft) events.Add(new Event { type = EventType.MouseDown, button = 0 });
                else if (!left && lastLeft) events.Add(new Event { type = EventType.MouseUp, button = 0 });
                else if (left && position != lastMouse) events.Add(new Event { type = EventType.MouseDrag, button = 0 });
                lastLeft = left;
                lastMouse = position;
            }
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                if (e.type == EventType.Repaint) GUI.Drawn.Clear();
                foreach (var b in behaviours)
                {
                    if (!b) continue;
                    Event.current = e;
                    GUI.BeginCall();
                    CallMessage(b, "OnGUI");
                }
            }
            Event.current = null;
        }

        internal static void Wake(Behaviour behaviour)
        {
            if (behaviour.awoken) return;
            behaviour.awoken = true;
            CallMessage(behaviour, "Awake");
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) CallMessage(behaviour, "OnEnable");
        }

        internal static void Activate(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(false))
            {
                if (!b.awoken) Wake(b);
                else if (b.enabled) CallMessage(b, "OnEnable");
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true))
                if (b.awoken && b.enabled) CallMessage(b, "OnDisable");
        }

        internal static void ScheduleDestroy(Object target, float delay) => pendingDestroys.Add((target, Time.time + Math.Max(0f, delay)));

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            return messages[(type, name)] = method;
        }

        internal static void CallMessage(object target, string name)
        {
            // Only parameterless methods are found and their return value is discarded, so a Start
            // or other message written as an IEnumerator never runs its body, unlike Unity, which
            // starts it as a coroutine.
            var method = FindMessage(target.GetType(), name);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Resume(coroutine);
        }

        private static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            while (c.stack.Count > 0)
            {
                if (c.waiting != null)
                {
                    if (!IsDone(c.waiting)) return;
                    c.waiting = null;
                }
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (c.done) return;
                if (!moved) { c.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case null: return;
                    // Any other yielded object that is not an AsyncOperation counts as done on the
                    // next Step, so a wait that Unity would time lasts exactly one frame here.
                    default: c.waiting = top.Current; return;
                }
            }
            c.done = true;
        }

        private static bool IsDone(object wait) => wait switch
        {
            AsyncOperation operation => operation.isDone,
            _ => true
        };
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            deltaTime = delta * timeScale;
            unscaledTime += delta;
            // Grows by the delta handed to Step, not by the wall clock as in Unity.
            realtimeSinceStartup += delta;
            time += deltaTime;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        /// <summary>Every URL the game asked the system to open, in order.</summary>
        public static readonly List<string> OpenedUrls = new();
        public static void OpenURL(string url) => OpenedUrls.Add(url);
        /// <summary>
        /// A fixed value here, where Unity reads it from the project's player settings.
        /// </summary>
        public static string version => "0.3.0";
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Host part: makes an asset loadable under a Resources path.</summary>
        public static void Add(string path, Object asset) => assets[path] = asset;
        internal static void Clear() => assets.Clear();
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed, so the sequence repeats on every run, and Engine.Reset does not
        /// reseed it, unlike Unity.
        /// </summary>
        private static System.Random random = new(1234);
        /// <summary>
        /// NextDouble stays below 1, so max is never returned, unlike Unity's float Range, which
        /// can return either end.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class Debug
    {
        /// <summary>Lets a host route Unity's log, as BepInEx does with its "Unity Log" source.</summary>
        public static Action<string, string> LogReceived { get; set; }
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception)
        {
            Engine.Exceptions.Add(exception);
            Write("Exception", exception);
        }
        private static void Write(string kind, object message)
        {
            if (LogReceived != null) LogReceived(kind, message?.ToString());
            else Console.WriteLine($"[Unity {kind}] {message}");
        }
    }
}
