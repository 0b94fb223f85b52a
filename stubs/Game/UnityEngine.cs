// Stand-in for the Unity engine (UnityEngine and UnityEngine.SceneManagement), which ships with the
// game and not here. It is not Unity: it holds the members the plug-in calls, doing their plain work
// (objects and components, scenes, the frame with Start/Update/OnGUI, key presses, logging, IMGUI
// calls recorded as text), plus the class Engine, which the example uses to run frames, press keys,
// read what was drawn and quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum LogType { Error, Assert, Warning, Log, Exception }
    /// <summary>
    /// Only these key names exist in this stub, and their numbers differ from Unity's KeyCode
    /// values, so a key is matched only by its name.
    /// </summary>
    public enum KeyCode { None, Return, E, Q, F7, F8, F9, LeftArrow, RightArrow, KeypadEnter }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>A piece of text that OnGUI drew in the last frame.</summary>
    public struct DrawnText
    {
        public Rect Rect;
        public string Text;
        public float Alpha;

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0,5:0},{1,5:0} a={2:0.00} {3}", Rect.x, Rect.y, Alpha, Text);
    }

    /// <summary>What the example drives: frames, keys, the screen and quitting. Not a Unity API.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static List<DrawnText> drawing;
        static float lastFrame = -1f;
        internal static bool QuitRequested;

        public static bool Running { get; private set; } = true;
        public static IReadOnlyList<DrawnText> Drawn { get; private set; } = new List<DrawnText>();

        /// <summary>The key counts as pressed during the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            lock (pending) pending.Add(key);
        }

        public static void RunFrame()
        {
            float now = Time.realtimeSinceStartup;
            Time.unscaledDeltaTime = lastFrame < 0 ? 1f / 60f : now - lastFrame;
            lastFrame = now;
            lock (pending) { Down = new HashSet<KeyCode>(pending); pending.Clear(); }

            List<Behaviour> behaviours = Behaviours();
            foreach (Behaviour behaviour in behaviours)
            {
                if (!behaviour.started && Runs(behaviour))
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
            }
            foreach (Behaviour behaviour in behaviours) if (Runs(behaviour)) Send(behaviour, "Update");
            drawing = new List<DrawnText>();
            foreach (Behaviour behaviour in behaviours) if (Runs(behaviour)) Send(behaviour, "OnGUI");
            Drawn = drawing;
            drawing = null;

            if (QuitRequested && Running)
            {
                foreach (Behaviour behaviour in Behaviours()) Send(behaviour, "OnApplicationQuit");
                Running = false;
            }
        }

        static List<Behaviour> Behaviours() =>
            Objects.ToList().SelectMany(o => o.components.OfType<Behaviour>()).ToList();

        static bool Runs(Behaviour behaviour) =>
            !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        internal static void Draw(Rect rect, string text)
        {
            if (drawing != null) drawing.Add(new DrawnText { Rect = rect, Text = text, Alpha = GUI.color.a });
        }

        /// <summary>Calls a message such as Awake or Update; an exception is logged as Unity logs it.</summary>
        internal static void Send(Component target, string message)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(target, null); }
                catch (TargetInvocationException e) { LogException(e.InnerException); }
                return;
            }
        }

        internal static void LogException(Exception e) =>
            Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);

        internal static void Log(string message, string stackTrace, LogType type)
        {
            string level = type == LogType.Log ? "Info   " : type == LogType.Warning ? "Warning" : "Error  ";
            Console.WriteLine("[" + level + ":  Unity Log] " + message + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.Raise(message, stackTrace, type);
        }
    }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;

        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            return copy;
        }

        /// <summary>
        /// Destruction happens at once in this stub, unlike Unity, which destroys the object only
        /// after the current Update loop. Passing a Transform does nothing here, while Unity logs
        /// an error.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject gameObject) gameObject.DestroyAll();
            else if (target is Component component) { if (!(component is Transform)) component.gameObject.Remove(component); }
            else target.destroyed = true;
        }

        public static void DestroyImmediate(Object target) => Destroy(target);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            // This stub marks the root of whatever object it is given. Unity accepts only a root
            // object, or a component on one, and warns otherwise.
            if (gameObject != null) gameObject.transform.root.gameObject.home = SceneManager.DontDestroyScene;
        }

        /// <summary>Copies a game object, its components' fields and its children under a new parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            (T)(Object)((GameObject)(Object)original).Clone(parent);

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene home;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            home = SceneManager.GetActiveScene();
            Engine.Objects.Add(this);
            AddComponent(typeof(Transform));
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.home;

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (!was && activeInHierarchy) WakeAll();
        }

        void WakeAll()
        {
            foreach (Component component in GetComponentsInChildren<Component>(false)) Wake(component);
        }

        static void Wake(Component component)
        {
            if (component.awoken || component.destroyed) return;
            component.awoken = true;
            Engine.Send(component, "Awake");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) Wake(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children.ToList())
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { active = active, hideFlags = hideFlags };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component component in components.Skip(1))
            {
                var clone = (Component)component.CloneShallow();
                clone.gameObject = copy;
                clone.awoken = false;
                if (clone is Behaviour behaviour) behaviour.started = false;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
            if (copy.activeInHierarchy) copy.WakeAll();
            return copy;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
            component.destroyed = true;
            if (component.awoken) Engine.Send(component, "OnDestroy");
        }

        internal void DestroyAll()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyAll();
            transform.SetParent(null, false);
            foreach (Component component in components.ToList()) Remove(component);
            Engine.Objects.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        internal bool started;
        /// <summary>
        /// Changing this in the stub sends no OnEnable or OnDisable, unlike Unity, which calls them
        /// when a behaviour is enabled or disabled.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Positions add up along the parents; rotation and scale are kept, not applied.</summary>
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class MeshFilter : Component
    {
    }

    public class Renderer : Component
    {
        /// <summary>A body-sized box standing on the object's position.</summary>
        public Bounds bounds => new Bounds(transform.position + new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.5f));
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// One fixed scale for every depth, so a far point lands where a near one does. Unity's
        /// default perspective camera shrinks far points and also applies the camera's rotation.
        /// </summary>
        const float PixelsPerUnit = 60f;

        /// <summary>
        /// In this stub the first enabled, active camera wins whatever its tag, while Unity returns
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>()
            .FirstOrDefault(camera => camera.enabled && camera.gameObject.activeInHierarchy);

        /// <summary>A plain projection looking along +z: x and y in pixels around the screen's middle, z the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            return new Vector3(Screen.width / 2f + offset.x * PixelsPerUnit, Screen.height / 2f + offset.y * PixelsPerUnit, offset.z);
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;
        readonly int width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing in this stub. Unity's Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, in any scene, active or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only objects built in this run are found. Unity's version also returns loaded assets
            // and prefabs that are not in any scene.
            if (typeof(T) == typeof(GameObject)) return Engine.Objects.OfType<T>().ToArray();
            return Engine.Objects.ToList().SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;
        /// <summary>
        /// Setting this changes nothing in this stub, since frames run either way. In Unity it
        /// decides whether the player keeps running without focus.
        /// </summary>
        public static bool runInBackground { get; set; }
        /// <summary>
        /// A GameData folder under the current directory, where Unity gives a per-user folder
        /// chosen by the platform.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "GameData");

        /// <summary>Ends the game after the current frame; every behaviour gets OnApplicationQuit.</summary>
        public static void Quit() => Engine.QuitRequested = true;

        internal static void Raise(string condition, string stackTrace, LogType type) =>
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        /// <summary>
        /// The stack trace passed on to the log callback is always empty in this stub. Unity
        /// normally hands one over.
        /// </summary>
        public static void Log(object message) => Engine.Log(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Engine.Log(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Engine.Log(message?.ToString() ?? "Null", "", LogType.Error);
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float unscaledTime => realtimeSinceStartup;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 in this stub, whatever the window, where Unity reports the real
        /// size of the game view.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The style is ignored and nothing is rendered; only the rectangle and text are recorded
        /// for Engine.Drawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Engine.Draw(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Engine.Draw(position, text);
        /// <summary>
        /// Draws and records nothing in this stub, unlike Unity, which draws the texture in the
        /// rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>There is no mouse, so no button is ever clicked.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Engine.Draw(position, "[" + text + "]");
            return false;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize = 13;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            hover = new GUIStyleState { textColor = other.hover.textColor, background = other.hover.background };
            active = new GUIStyleState { textColor = other.active.textColor, background = other.active.background };
            padding = other.padding;
        }

        /// <summary>Lines of half a font size per character, wrapped to the width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float textWidth = (content.text ?? "").Length * fontSize * 0.5f;
            int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling(textWidth / Math.Max(1f, width - padding.left - padding.right))) : 1;
            return lines * fontSize * 1.4f + padding.top + padding.bottom;
        }
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 min => center - size * 0.5f;
        public Vector3 max => center + size * 0.5f;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static float Exp(float power) => (float)Math.Exp(power);
        /// <summary>
        /// A fixed tolerance of 1e-5 in this stub. Unity scales its tolerance with the size of the
        /// larger value, so large floats compare differently.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < 1e-5f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        internal string sceneName;

        public string name => sceneName;
        public bool isLoaded => handle != 0;
        public int rootCount
        {
            get
            {
                int own = handle;
                return Engine.Objects.Count(o => o.transform.parent == null && o.home.handle == own);
            }
        }

        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static int lastHandle = 1;
        static Scene active = new Scene { handle = 1, sceneName = "Init" };
        internal static readonly Scene DontDestroyScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad" };

        public static int sceneCount => 1;

        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => active;

        /// <summary>The new scene becomes the active one; the old one's objects go, but for DontDestroyOnLoad ones.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene changes at once in this stub, and any name is accepted. Unity loads the
            // scene in the next frame and rejects a scene that is not in the build.
            int old = active.handle;
            active = new Scene { handle = ++lastHandle, sceneName = sceneName };
            foreach (GameObject gameObject in Engine.Objects.ToList())
                if (!gameObject.destroyed && gameObject.transform.parent == null && gameObject.home.handle == old) Object.Destroy(gameObject);
        }
    }
}
