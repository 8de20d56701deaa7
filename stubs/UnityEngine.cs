// STAND-IN for the Unity engine, not the engine itself: only the members that the plug-in and the
// example call, each doing the plain thing its name says so that the plug-in's code runs and its
// results can be seen. Engine.RunFrame and Engine.Reset are calls of this stand-in only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> s_live = new List<Object>();
        internal bool m_destroyed;
        string m_name = "";

        public Object() { s_live.Add(this); }

        public virtual string name { get { return m_name; } set { m_name = value; } }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null) return b.m_destroyed;
            if (b is null) return a.m_destroyed;
            return false;
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object other ? this == other : o == null && m_destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        internal static IEnumerable<Object> Live { get { return s_live.ToArray().Where(o => !o.m_destroyed); } }

        // Clones the object and its components: fields copied, each clone's Awake run.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The clone starts active even when the original is inactive, and Awake runs on each
            // copied component; Unity gives the clone the original's active state and runs no
            // Awake on an inactive clone. Fields are copied shallowly here, so a list or array is
            // shared with the original, while Unity gives serialized fields copies of their own
            // and also clones child objects.
            var go = new GameObject(original.name + "(Clone)");
            go.transform.position = position;
            go.transform.rotation = rotation;
            foreach (Component c in original.m_components)
            {
                if (c is Transform) continue;
                var copy = (Component)c.MemberwiseClone();
                copy.m_destroyed = false;
                copy.m_gameObject = go;
                s_live.Add(copy);
                go.m_components.Add(copy);
            }
            foreach (Component c in go.m_components.ToArray()) Engine.Call(c, "Awake");
            return go;
        }

        public static void Destroy(Object o)
        {
            if (o is null || o.m_destroyed) return;
            // The object goes at once, with OnDestroy called at once; Unity puts destruction off
            // until the end of the current frame, so there the object still looks live for the
            // rest of that frame.
            if (o is GameObject go)
            {
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
            }
            else if (o is Component c) Engine.Call(c, "OnDestroy");
            o.m_destroyed = true;
            s_live.Remove(o);
        }

        // There is one scene that lasts the whole run, so there is nothing to keep alive across loads.
        public static void DontDestroyOnLoad(Object o) { }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (Object o in Live)
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy)) return t;
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
        }

        public Transform transform { get { return (Transform)m_components[0]; } }
        /// <summary>
        /// The parent chain is not consulted, unlike Unity, where an object under an inactive
        /// parent is inactive in the hierarchy.
        /// </summary>
        public bool activeInHierarchy { get { return activeSelf && !m_destroyed; } }
        /// <summary>
        /// Only the flag changes: activating runs no Awake for components added while inactive, and
        /// no OnEnable or OnDisable is called; Unity runs all of these.
        /// </summary>
        public void SetActive(bool on) { activeSelf = on; }

        // Runs the component's Awake at once, unless the object is inactive (a prefab).
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeSelf) Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components) if (c is T t && !c.m_destroyed) return t;
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return m_gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        // Runs a coroutine through at once; what it waits for (a web request) is already complete.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator e = stack.Peek();
                if (!e.MoveNext()) { stack.Pop(); continue; }
                // Any other yielded value, null included, is stepped past at once, where Unity
                // resumes the routine no earlier than a later frame.
                if (e.Current is IEnumerator inner) stack.Push(inner);
            }
            return new Coroutine();
        }
    }

    public class Coroutine { }
    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Transform parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;

        // Bottom-left, top-left, top-right, bottom-right, from the position at the bottom-left.
        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = position;
            corners[1] = position + new Vector3(0f, sizeDelta.y, 0f);
            corners[2] = position + new Vector3(sizeDelta.x, sizeDelta.y, 0f);
            corners[3] = position + new Vector3(sizeDelta.x, 0f, 0f);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Camera : Behaviour { }
    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
    }

    public static class RectTransformUtility
    {
        // Every canvas of this stand-in is drawn straight onto the screen, so world units are pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 here; Unity reports the real height of the screen or window.
        /// </summary>
        public static int height = 1080;
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime;
    }

    public static class Engine
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity Log] " + e.InnerException); }
        }

        static List<MonoBehaviour> Behaviours()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToList();
        }

        // Stand-in only: one frame of the player loop. Time moves by dt, then Update, LateUpdate and
        // OnGUI (as a Repaint) of every live behaviour.
        public static void RunFrame(float dt)
        {
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            foreach (MonoBehaviour b in Behaviours()) if (!b.m_destroyed) Call(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) if (!b.m_destroyed) Call(b, "LateUpdate");
            GUI.Drawn.Clear();
            // OnGUI gets one Repaint event a frame; Unity also sends Layout and input events, so
            // OnGUI runs several times a frame there. Start, OnEnable and FixedUpdate are never
            // called by this loop.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in Behaviours()) if (!b.m_destroyed) Call(b, "OnGUI");
        }

        // Stand-in only: a new game in the same process. Every object goes; the clock keeps running.
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().ToList()) Object.Destroy(go);
            RenderSettings.ambientLight = RenderSettings.fogColor = default(Color);
        }
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType
        {
            // Vulkan is reported whenever -nographics is absent, whatever device the machine has;
            // Unity reports the device in use.
            get { return Environment.GetCommandLineArgs().Contains("-nographics") ? Rendering.GraphicsDeviceType.Null : Rendering.GraphicsDeviceType.Vulkan; }
        }
    }

    public static class Random
    {
        static System.Random s_random = new System.Random();
        public static void InitState(int seed) { s_random = new System.Random(seed); }
        public static float value { get { return (float)s_random.NextDouble(); } }
        public static float Range(float min, float max) { return min + (float)s_random.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : s_random.Next(min, max); }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static bool Approximately(float a, float b) { return Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-44f); }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float v, float lo, float hi) { return v < lo ? lo : v > hi ? hi : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
        public static int FloorToInt(float v) { return (int)Math.Floor(v); }
        public static float MoveTowards(float cur, float target, float maxDelta)
        {
            return Math.Abs(target - cur) <= maxDelta ? target : cur + Math.Sign(target - cur) * maxDelta;
        }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Pow(float v, float p) { return (float)Math.Pow(v, p); }
        public static float Cos(float v) { return (float)Math.Cos(v); }
        public static float Sin(float v) { return (float)Math.Sin(v); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude { get { return Mathf.Sqrt(x * x + y * y); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float k) { return new Vector3(a.x * k, a.y * k, a.z * k); }
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { eulerAngles = new Vector3(x, y, z) }; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() { return "RGBA(" + r.ToString("0.00") + ", " + g.ToString("0.00") + ", " + b.ToString("0.00") + ", " + a.ToString("0.00") + ")"; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight, fogColor;
    }

    public class Light : Behaviour { public Color color = Color.white; }

    public static class Shader
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly Dictionary<int, Color> s_colors = new Dictionary<int, Color>();
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
        public static void SetGlobalColor(int id, Color c) { s_colors[id] = c; }
        public static Color GetGlobalColor(int id) { return s_colors.TryGetValue(id, out Color c) ? c : default(Color); }
    }

    public class Texture : Object { }
    public enum TextureFormat { RGBA32 }
    public class Texture2D : Texture
    {
        readonly int m_width;
        readonly Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { m_pixels[y * m_width + x] = c; }
        /// <summary>
        /// Does nothing; in Unity, Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public enum EventType { Layout, Repaint }
    public class Event
    {
        public static Event current = new Event();
        public EventType type;
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public Font font;
        public TextClipping clipping;
        public bool wordWrap;
        public int fontSize = 13;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; font = other.font;
            clipping = other.clipping; wordWrap = other.wordWrap; fontSize = other.fontSize;
        }
        // An estimate: about half the font size a character, and a line of 1.2 font sizes.
        public Vector2 CalcSize(GUIContent content) { return new Vector2(content.text.Length * fontSize * 0.5f, fontSize * 1.2f); }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public struct Drawing
        {
            public string Text;
            public Texture Texture;
            public Rect Rect;
            public Color Color;
        }

        // What the last OnGUI drew, so that the host can show it.
        public static readonly List<Drawing> Drawn = new List<Drawing>();
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(new Drawing { Text = text, Rect = position, Color = color }); }
        public static void DrawTexture(Rect position, Texture image) { Drawn.Add(new Drawing { Texture = image, Rect = position, Color = color }); }
    }

    public enum AudioType { UNKNOWN, OGGVORBIS, WAV, MPEG }

    public class AudioClip : Object
    {
        internal float m_length;
        public float length { get { return m_length; } }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, spatialBlend;
        public bool loop, playOnAwake, bypassReverbZones;
        public int priority;
        float m_startedAt;
        bool m_playing;

        public void Play() { m_playing = true; m_startedAt = Time.unscaledTime; }
        public void Stop() { m_playing = false; }
        // Playing from Play until Stop, or until the clip's length has passed.
        public bool isPlaying { get { return m_playing && clip != null && (loop || Time.unscaledTime - m_startedAt < clip.length); } }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public RectTransform rectTransform { get { return GetComponent<RectTransform>(); } }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public string url;
        public string error;
        internal AudioType m_audioType;
        internal AudioClip m_clip;

        // The request is a local file read: it completes at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try { m_clip = DownloadHandlerAudioClip.Decode(new Uri(url).LocalPath, m_audioType); }
            catch (Exception e) { error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) { return new UnityWebRequest { url = uri, m_audioType = audioType }; }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) { return www.m_clip; }

        // Reads the file's real duration: WAV from its header, OGG through NVorbis, MP3 through NLayer.
        internal static AudioClip Decode(string path, AudioType type)
        {
            double seconds;
            if (type == AudioType.WAV) seconds = WavSeconds(System.IO.File.ReadAllBytes(path));
            else if (type == AudioType.OGGVORBIS) { using (var r = new NVorbis.VorbisReader(path)) seconds = r.TotalTime.TotalSeconds; }
            else if (type == AudioType.MPEG) { using (var r = new NLayer.MpegFile(path)) seconds = r.Duration.TotalSeconds; }
            else throw new NotSupportedException("Unsupported audio type " + type);
            if (!(seconds > 0)) throw new InvalidOperationException("No audio in " + System.IO.Path.GetFileName(path));
            return new AudioClip { m_length = (float)seconds, name = System.IO.Path.GetFileNameWithoutExtension(path) };
        }

        static double WavSeconds(byte[] b)
        {
            if (b.Length < 12 || System.Text.Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidOperationException("Not a WAV file");
            int byteRate = 0;
            for (int at = 12; at + 8 <= b.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                if (id == "fmt " && size >= 16) byteRate = BitConverter.ToInt32(b, at + 16);
                if (id == "data")
                {
                    if (byteRate <= 0) throw new InvalidOperationException("WAV data before its format");
                    return (double)Math.Min(size, b.Length - at - 8) / byteRate;
                }
                at += 8 + size + (size & 1);
            }
            throw new InvalidOperationException("WAV file without data");
        }
    }
}
