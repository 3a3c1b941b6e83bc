// Stand-in for the game's engine (UnityEngine): objects, MonoBehaviour with coroutines, Time, the
// host-driven frame loop (EngineLoop), PlayerPrefs, Debug, Screen, Mathf, Vector2/3 and Color.
// Written from the mod's callers; not the real API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // The stand-in loads no scenes: every object lives until EngineLoop.Reset.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
        }
    }

    public class GameObject : Object
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Unlike Unity, which calls Awake and OnEnable inside AddComponent, this stub only
        /// registers the component: Awake is never called, and Start and Update first run at the
        /// next EngineLoop.RunFrame.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            EngineLoop.Register(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            return EngineLoop.StartCoroutine(this, routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal double ResumeAtTime = double.NegativeInfinity;
        internal Coroutine WaitingFor;
        internal bool IsDone;

        internal Coroutine(IEnumerator routine)
        {
            Frames.Push(routine);
        }
    }

    // Waits on scaled game time (Time.time).
    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public static class Time
    {
        internal static double TimeExact;
        internal static double UnscaledTimeExact;

        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time => (float)TimeExact;
    }

    /// <summary>
    /// Host-facing frame loop: the host calls RunFrame once per simulated frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, (MethodInfo Start, MethodInfo Update)> s_messages =
            new Dictionary<Type, (MethodInfo, MethodInfo)>();

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);

        /// <summary>
        /// Advances one frame: clock, Start (once) and Update of every MonoBehaviour, coroutines,
        /// UI scheduler items, then ends the input frame.
        /// </summary>
        public static void RunFrame(float deltaSeconds)
        {
            Time.frameCount++;
            Time.deltaTime = deltaSeconds;
            Time.unscaledDeltaTime = deltaSeconds;
            Time.TimeExact += deltaSeconds;
            Time.UnscaledTimeExact += deltaSeconds;

            // Behaviours added during this frame wait for the next one.
            var behaviours = s_behaviours.ToArray();
            foreach (var b in behaviours)
            {
                if (b.Started) continue;
                b.Started = true;
                Call(b, MessagesOf(b.GetType()).Start);
            }
            foreach (var b in behaviours)
                Call(b, MessagesOf(b.GetType()).Update);

            foreach (var c in s_coroutines.ToArray())
            {
                if (c.IsDone) continue;
                if (c.WaitingFor != null && !c.WaitingFor.IsDone) continue;
                if (Time.TimeExact < c.ResumeAtTime) continue;
                Step(c);
            }
            s_coroutines.RemoveAll(c => c.IsDone);

            VisualElement.RunScheduler(Time.UnscaledTimeExact * 1000.0);

            Input.EndFrame();
        }

        /// <summary>
        /// Drops every MonoBehaviour, coroutine, scheduled UI item, pointer capture and held key,
        /// puts the screen back to 1920x1080 and makes PlayerPrefs re-read its file. The clock
        /// (Time.time, Time.frameCount) keeps running.
        /// </summary>
        public static void Reset()
        {
            s_behaviours.Clear();
            s_coroutines.Clear();
            VisualElement.ResetStatics();
            Input.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            PlayerPrefs.DropCache();
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(routine);
            // Like the engine, the routine runs up to its first yield right away.
            Step(c);
            if (!c.IsDone) s_coroutines.Add(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            c.WaitingFor = null;
            c.ResumeAtTime = double.NegativeInfinity;
            while (c.Frames.Count > 0)
            {
                IEnumerator top = c.Frames.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogError("Coroutine failed: " + ex);
                    c.Frames.Clear();
                    break;
                }
                if (!moved)
                {
                    c.Frames.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        c.ResumeAtTime = Time.TimeExact + w.Seconds;
                        return;
                    case IEnumerator nested:
                        c.Frames.Push(nested);
                        continue;
                    case Coroutine other:
                        if (other.IsDone) continue;
                        c.WaitingFor = other;
                        return;
                    default:
                        // null (or anything else): resume next frame.
                        return;
                }
            }
            c.IsDone = true;
        }

        /// <summary>
        /// Only Start and Update are looked up, so a behaviour's Awake, OnEnable, LateUpdate,
        /// FixedUpdate or OnDestroy never runs in this stub, unlike Unity, which sends all of these
        /// messages.
        /// </summary>
        private static (MethodInfo Start, MethodInfo Update) MessagesOf(Type type)
        {
            if (!s_messages.TryGetValue(type, out var m))
            {
                m = (Find(type, "Start"), Find(type, "Update"));
                s_messages[type] = m;
            }
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        private static void Call(MonoBehaviour b, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                method.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                // Like the engine: log and go on with the next behaviour.
                Debug.LogError(method.DeclaringType.Name + "." + method.Name + " failed: " + ex.InnerException);
            }
        }
    }

    /// <summary>
    /// Key/value settings kept in a plain "key=value" text file, unity3d/PlayerPrefs.txt under the
    /// user's application data folder; read lazily, written on every Set.
    /// </summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_values;

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify), "unity3d", "PlayerPrefs.txt");

        public static int GetInt(string key, int defaultValue)
        {
            return Values.TryGetValue(key, out string s)
                && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out string s) ? s : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Values[key] = value.ToString(CultureInfo.InvariantCulture);
            Save();
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value ?? "";
            Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }

        /// <summary>
        /// SetInt, SetString and DeleteAll each call this, so every change rewrites the whole file
        /// at once. Unity instead keeps changes in memory until Save is called or the application
        /// quits, and on Windows keeps them in the registry rather than a text file.
        /// </summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in Values)
                sb.Append(Escape(kv.Key)).Append('=').Append(Escape(kv.Value)).Append('\n');
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        internal static void DropCache() => s_values = null;

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int sep = line.IndexOf('=');
                        if (sep <= 0) continue;
                        s_values[Unescape(line.Substring(0, sep))] = Unescape(line.Substring(sep + 1));
                    }
                }
                return s_values;
            }
        }

        // Backslash, newline and (in keys) '=' are escaped so every entry stays one line.
        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 'e' ? '=' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Messages go to the process's standard output and errors to standard error, with no stack
    /// trace. Unity writes them to its console and player log instead.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
    }

    /// <summary>Screen size in pixels; the host may set it (default 1920x1080).</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        // Rounds half to even, as the engine does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z = 0f)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }
}
