/*
 * Stand-in for the engine's player: the player loop (Awake, Start, Update, coroutines, deferred
 * Destroy, quit at the end of the frame), Application, Screen, Time, Debug, SystemInfo and
 * QualitySettings, and the console that stands in for the window, the screen, the keyboard and
 * the mouse.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static partial class PlayerLoop
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool quitRequested;
        static int frameStarted = -1;

        /// <summary>
        /// True while the start builds the scene: components wake together once it is built, as
        /// when the engine loads a scene.
        /// </summary>
        public static bool Loading = true;
        public static bool HasQuit { get; private set; }
        public static int ExitCode { get; private set; }

        internal static void Register(GameObject go) { objects.Add(go); }
        internal static void Unregister(GameObject go) { objects.Remove(go); }
        internal static GameObject[] AllObjects() { return objects.ToArray(); }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (!destroyQueue.Contains(obj))
                destroyQueue.Add(obj);
        }

        internal static void RequestQuit(int code)
        {
            if (!quitRequested)
                ExitCode = code;
            quitRequested = true;
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed)
                return;
            mb.awoken = true;
            Send(mb, "Awake");
        }

        internal static void AwakeTree(GameObject go)
        {
            if (Loading)
                return;
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>())
                Awake(mb);
        }

        // Calls a message method by name, public or not; an exception is logged and play goes on.
        internal static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = mb.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null)
                return;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        // The execution order is read once a type, as the messages are.
        static int Order(MonoBehaviour mb)
        {
            var type = mb.GetType();
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        /// <summary>
        /// Wakes every component of the built scene; the start calls it once before the first frame.
        /// </summary>
        public static void BeginPlay()
        {
            Loading = false;
            foreach (var go in AllObjects())
                if (go.activeInHierarchy && go.transform.parent == null)
                    AwakeTree(go);
        }

        /// <summary>
        /// Runs one frame: Start where due, Update, coroutines, rendering, end-of-frame coroutines,
        /// deferred destroys, then the quit if one was asked for.
        /// </summary>
        public static void Frame()
        {
            if (HasQuit)
                return;
            Time.BeginFrame();
            frameStarted = Time.frameCount;
            InputSystem.Mouse.current.Step();
            var behaviours = AllObjects().Where(go => go.activeInHierarchy)
                .SelectMany(go => go.GetComponents<MonoBehaviour>())
                .OrderBy(Order).ToList();
            foreach (var b in behaviours)
                Awake(b);
            foreach (var b in behaviours)
                if (!b.started && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, "Start");
                }
            foreach (var b in behaviours)
                if (b.started && !b.destroyed && b.isActiveAndEnabled)
                    Send(b, "Update");
            StepCoroutines(false);
            if (Rendering.OnDemandRendering.willCurrentFrameRender)
                RenderCameras();
            StepCoroutines(true);
            foreach (var obj in destroyQueue.ToArray())
                obj.DestroyNow();
            destroyQueue.Clear();
            if (quitRequested)
            {
                foreach (var go in AllObjects().Where(go => go.activeInHierarchy))
                    foreach (var mb in go.GetComponents<MonoBehaviour>())
                        Send(mb, "OnApplicationQuit");
                HasQuit = true;
            }
        }

        static partial void RenderCameras();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        // Steps the routine to its next yield: null waits a frame, a nested IEnumerator runs in
        // place, a Coroutine is waited for, WaitForEndOfFrame resumes at the end of this frame.
        static void Advance(Coroutine co)
        {
            co.frame = frameStarted;
            while (!co.done)
            {
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    return;
                }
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
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    case Coroutine other:
                        co.waitingFor = other;
                        return;
                    case WaitForEndOfFrame:
                        co.endOfFrame = true;
                        return;
                    // Any other yielded value waits exactly one frame in this stub, whereas
                    // Unity's yield instructions such as WaitForSeconds or WaitForFixedUpdate wait
                    // for their own condition.
                    default:
                        return;
                }
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done)
                    continue;
                // Coroutines stop with their object, as in the engine.
                if (co.owner == null || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    continue;
                }
                if (co.endOfFrame != endOfFrame || (!endOfFrame && co.frame == frameStarted))
                    continue;
                if (co.waitingFor != null && !co.waitingFor.done)
                    continue;
                co.waitingFor = null;
                co.endOfFrame = false;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
        }

        /// <summary>
        /// Runs frames until the application quits, one console line a frame, and returns the exit
        /// code.
        /// </summary>
        public static int Run()
        {
            ScreenConsole.StartReading();
            BeginPlay();
            var clock = Stopwatch.StartNew();
            while (!HasQuit)
            {
                double start = clock.Elapsed.TotalMilliseconds;
                if (ScreenConsole.TryReadLine(out var line))
                    ScreenConsole.Execute(line);
                Frame();
                int wait = (int)(1000.0 / 60 - (clock.Elapsed.TotalMilliseconds - start));
                if (wait > 0 && !HasQuit)
                    Thread.Sleep(wait);
            }
            return ExitCode;
        }

        /// <summary>
        /// Empties the world between runs in one process (tests).
        /// </summary>
        public static void Reset()
        {
            foreach (var go in AllObjects())
                go.destroyed = true;
            objects.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            quitRequested = HasQuit = false;
            ExitCode = 0;
            Loading = true;
            Screen.width = 1280;
            Screen.height = 720;
            Time.Reset();
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            Rendering.OnDemandRendering.renderFrameInterval = 1;
        }
    }

    public sealed partial class Coroutine
    {
        internal int frame;
    }

    /// <summary>
    /// The console stands in for the window, the screen, the keyboard and the mouse: one typed
    /// line is taken a frame. Dialogs take the next line through ReadLine.
    /// </summary>
    public static class ScreenConsole
    {
        public static string Title;
        public static int MinWidth, MinHeight;
        public static bool OnTop;
        static BlockingCollection<string> lines = new BlockingCollection<string>();
        static Thread reader;

        internal static void StartReading()
        {
            if (reader != null)
                return;
            reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();
        }

        /// <summary>
        /// Queues a line as if typed (tests).
        /// </summary>
        public static void Type(string line) { lines.Add(line); }

        internal static bool TryReadLine(out string line) { return lines.TryTake(out line); }

        /// <summary>
        /// Waits for the next typed line; null once the input has ended.
        /// </summary>
        public static string ReadLine()
        {
            try
            {
                return lines.Take();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static void Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            switch (command)
            {
                case "":
                    break;
                case "screen":
                    Console.Write(UI.ConsoleUI.Screen());
                    break;
                case "click":
                    if (!UI.ConsoleUI.Click(rest))
                        Console.WriteLine("Nothing to click in '" + rest + "'");
                    break;
                case "set":
                    string name, value;
                    if (rest.StartsWith("\""))
                    {
                        int end = rest.IndexOf('"', 1);
                        name = end < 0 ? rest.Substring(1) : rest.Substring(1, end - 1);
                        value = end < 0 ? "" : rest.Substring(end + 1).Trim();
                    }
                    else
                    {
                        int last = rest.LastIndexOf(' ');
                        name = last < 0 ? rest : rest.Substring(0, last);
                        value = last < 0 ? "" : rest.Substring(last + 1);
                    }
                    if (!UI.ConsoleUI.Set(name, value))
                        Console.WriteLine("Nothing to set in '" + name + "'");
                    break;
                case "resize":
                    var size = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (size.Length == 2 && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h) && w > 0 && h > 0)
                        Screen.SetResolution(Math.Max(w, MinWidth), Math.Max(h, MinHeight), false);
                    else
                        Console.WriteLine("Usage: resize W H");
                    break;
                case "key":
                    var hold = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (hold.Length == 2 && Enum.TryParse(hold[0], out InputSystem.Key key) && Enum.IsDefined(key) && int.TryParse(hold[1], out int frames))
                        InputSystem.Keyboard.current[key].heldFrames = frames;
                    else
                        Console.WriteLine("Usage: key NAME FRAMES");
                    break;
                case "drag":
                    var drag = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var mouse = InputSystem.Mouse.current;
                    int button = Array.IndexOf(new[] { "left", "middle", "right" }, drag.FirstOrDefault());
                    if (drag.Length == 4 && button >= 0 && int.TryParse(drag[1], out int dx) && int.TryParse(drag[2], out int dy) && int.TryParse(drag[3], out int steps) && steps > 0)
                    {
                        new[] { mouse.leftButton, mouse.middleButton, mouse.rightButton }[button].heldFrames = steps;
                        mouse.dragStep = new Vector2(dx, dy) * (1f / steps);
                        mouse.dragFrames = steps;
                    }
                    else
                    {
                        Console.WriteLine("Usage: drag left|middle|right DX DY FRAMES");
                    }
                    break;
                case "scroll":
                    if (!int.TryParse(rest, out InputSystem.Mouse.current.wheel))
                        Console.WriteLine("Usage: scroll N");
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("Unknown command '" + command + "': screen, click NAME, set NAME VALUE, resize W H, key NAME FRAMES, drag BUTTON DX DY FRAMES, scroll N, quit");
                    break;
            }
        }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Debug
    {
        static void Write(LogType type, string text)
        {
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Report(text, type);
        }

        /// <summary>
        /// A null message gives a blank console line in this stub, while Unity logs the text
        /// "Null".
        /// </summary>
        public static void Log(object message) { Write(LogType.Log, message?.ToString()); }
        public static void LogWarning(object message) { Write(LogType.Warning, message?.ToString()); }
        public static void LogWarningFormat(string format, params object[] args) { LogWarning(string.Format(format, args)); }
        public static void LogError(object message) { Write(LogType.Error, message?.ToString()); }
        public static void LogException(Exception e) { Write(LogType.Exception, e.ToString()); }
    }

    public static class Application
    {
        public static string productName = "Scene Viewer";
        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, "Data"); } }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        /// <summary>
        /// The stack trace handed to listeners is always empty in this stub, while Unity passes the
        /// trace of the logged message.
        /// </summary>
        internal static void Report(string text, LogType type) { logMessageReceived?.Invoke(text, "", type); }

        // The caller's code goes on; the loop ends at the end of the frame.
        public static void Quit() { Quit(0); }
        public static void Quit(int exitCode) { PlayerLoop.RequestQuit(exitCode); }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed,
    }

    public static class Screen
    {
        public static int width = 1280;
        public static int height = 720;
        public static bool fullScreen;
        public static FullScreenMode fullScreenMode = FullScreenMode.Windowed;

        public static void SetResolution(int w, int h, bool fullscreen)
        {
            // The new size takes effect at once in this stub, while Unity applies a resolution
            // change only after the current frame ends.
            width = w;
            height = h;
            // Only the flag is set in this stub; Unity's SetResolution with a bool also sets
            // fullScreenMode, which here keeps its old value.
            fullScreen = fullscreen;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame = -1;
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void BeginFrame()
        {
            double now = clock.Elapsed.TotalSeconds;
            deltaTime = lastFrame < 0 ? 0 : (float)Math.Min(now - lastFrame, 1.0 / 3);
            lastFrame = now;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            lastFrame = -1;
            time = deltaTime = 0;
        }
    }

    public static class SystemInfo
    {
        public static int processorCount { get { return Environment.ProcessorCount; } }
    }

    public static class QualitySettings
    {
        static int level;
        /// <summary>
        /// This field has no effect on frame pacing in this stub, where Run holds frames near 60 a
        /// second; in Unity it ties frames to the display's refresh.
        /// </summary>
        public static int vSyncCount;

        /// <summary>
        /// This stub only stores the index and ignores applyExpensiveChanges, while Unity applies
        /// the quality level's settings.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            level = index;
        }
    }
}
