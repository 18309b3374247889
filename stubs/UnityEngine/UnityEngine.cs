// Stand-in for Unity's engine (UnityEngine.dll): the members the plugin calls, a player loop the
// host drives with Engine.Frame, and a GUI that records what each OnGUI pass draws instead of
// rendering it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using StbImageWriteSharp;

namespace UnityEngine {
    public enum FindObjectsSortMode { None }
    public enum TextureFormat { RGBA32 = 4 }

    public class Object {
        static int lastId;
        internal static readonly List<Component> Scene = new List<Component>();
        readonly int id = ++lastId;
        bool destroyed;
        public string name { get; set; }
        public int GetInstanceID() { return id; }
        /// <summary>
        /// False for null and for a destroyed object, as in Unity.
        /// </summary>
        public static implicit operator bool(Object o) { return (object)o != null && !o.destroyed; }
        /// <summary>
        /// Every live component of the type on a scene object; prefabs are not in the scene.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) { return Scene.Where(type.IsInstanceOfType).ToArray<Object>(); }
        /// <summary>
        /// Immediate: a GameObject takes its components with it, and a behaviour gets OnDestroy.
        /// </summary>
        public static void Destroy(Object obj) {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject g) foreach (var c in g.Components.ToArray()) Destroy(c);
            if (obj is Component component) { Scene.Remove(component); component.gameObject.Components.Remove(component); }
            if (obj is MonoBehaviour b) Engine.Stop(b);
        }
    }

    public sealed class GameObject : Object {
        internal readonly List<Component> Components = new List<Component>();
        readonly bool prefab;
        public GameObject(string name) : this(name, false) { }
        /// <summary>
        /// A prefab's components are never found by FindObjectsByType and get no messages.
        /// </summary>
        public GameObject(string name, bool prefab) { this.name = name; this.prefab = prefab; transform = AddComponent<Transform>(); }
        public Transform transform { get; }
        public bool activeInHierarchy => this;
        public Component GetComponent(Type type) { return Components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }
        /// <summary>
        /// A behaviour on a scene object gets Awake at once and then Update and OnGUI every frame.
        /// </summary>
        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (prefab) return c;
            Scene.Add(c);
            if (c is MonoBehaviour b) Engine.Start(b);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
    }
    public sealed class Transform : Component { public Vector3 position { get; set; } public Vector3 eulerAngles { get; set; } }
    public class Collider : Component { public bool enabled { get; set; } = true; }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.Run(this, routine); }
    }
    public sealed class Coroutine { }

    /// <summary>
    /// The player loop: Frame advances Time.unscaledTime, calls Update, resumes each coroutine once
    /// (one started this frame waits for the next) and runs an OnGUI pass. Messages are found by
    /// name, private ones too; an exception in one is printed and the loop goes on.
    /// </summary>
    public static class Engine {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Tuple<MonoBehaviour, IEnumerator>> routines = new List<Tuple<MonoBehaviour, IEnumerator>>();
        internal static void Start(MonoBehaviour b) { behaviours.Add(b); Send(b, "Awake"); }
        internal static void Stop(MonoBehaviour b) { behaviours.Remove(b); routines.RemoveAll(r => r.Item1 == b); Send(b, "OnDestroy"); }
        internal static Coroutine Run(MonoBehaviour b, IEnumerator routine) {
            var r = Tuple.Create(b, routine);
            routines.Add(r);
            Step(r);
            return new Coroutine();
        }
        public static void Frame(float deltaTime) {
            var running = routines.ToArray();
            Time.Advance(deltaTime);
            foreach (var b in behaviours.ToArray()) if (b) Send(b, "Update");
            foreach (var r in running) if (routines.Contains(r)) Step(r);
            GUI.Drawn.Clear();
            foreach (var b in behaviours.ToArray()) if (b) Send(b, "OnGUI");
        }
        static void Step(Tuple<MonoBehaviour, IEnumerator> r) {
            try { if (!r.Item2.MoveNext()) routines.Remove(r); } catch (Exception ex) { routines.Remove(r); Console.Error.WriteLine(ex); }
        }
        static void Send(MonoBehaviour b, string message) {
            MethodInfo method = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(b, null); } catch (TargetInvocationException ex) { Console.Error.WriteLine(ex.InnerException); }
        }
    }

    public static class Time { public static float unscaledTime { get; private set; } internal static void Advance(float seconds) { unscaledTime += seconds; } }
    public static class Screen { public static int width => 1920; public static int height => 1080; }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
    }
    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
    }
    public struct Color32 {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture : Object { }
    public sealed class Texture2D : Texture {
        readonly int width, height;
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { pixels = Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray() };
        public void SetPixels32(Color32[] colors) {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be width * height.");
            pixels = (Color32[])colors.Clone();
        }
        public void Apply() { }
        /// <summary>
        /// Row 0 is the bottom of the image, so rows are written last to first.
        /// </summary>
        public byte[] EncodeToPNG() {
            var data = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i++) {
                int at = ((height - 1 - i / width) * width + i % width) * 4;
                data[at] = pixels[i].r; data[at + 1] = pixels[i].g; data[at + 2] = pixels[i].b; data[at + 3] = pixels[i].a;
            }
            using (var stream = new MemoryStream()) {
                new ImageWriter().WritePng(data, width, height, ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public sealed class GUIStyle {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }
    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); }
    /// <summary>
    /// One thing an OnGUI pass drew: a texture (Text null) or a label, with GUI.color at the time.
    /// </summary>
    public sealed class GUIDrawing { public Rect Rect; public Color Color; public string Text; }
    public static class GUI {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// What the last OnGUI pass drew, in order.
        /// </summary>
        public static List<GUIDrawing> Drawn { get; } = new List<GUIDrawing>();
        public static void DrawTexture(Rect position, Texture image) { Drawn.Add(new GUIDrawing { Rect = position, Color = color }); }
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(new GUIDrawing { Rect = position, Color = color, Text = text }); }
    }

    /// <summary>
    /// Hands on to Newtonsoft.Json; the types the plugin passes have public fields only, which is
    /// what Unity's serializer reads.
    /// </summary>
    public static class JsonUtility {
        public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
        public static string ToJson(object obj) { return JsonConvert.SerializeObject(obj); }
    }
}
