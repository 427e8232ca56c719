/*
 * Stand-in for the UnityEngine game engine, not the real one: only the members the mod calls, plus
 * the host controls the example and the tests use to play the engine's part (making objects,
 * pressing keys, setting the frame's times and GUI events, loading a scene).
 */
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        /// <summary>Linear interpolation with t clamped to 0..1.</summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public override string ToString() => "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Spherical interpolation along the shorter arc, t clamped to 0..1, result normalized.</summary>
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            double dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            double sign = 1.0;
            if (dot < 0.0)
            {
                dot = -dot;
                sign = -1.0;
            }

            double wa = 1.0 - t;
            double wb = t;
            if (dot < 0.9995)
            {
                double angle = Math.Acos(dot);
                wa = Math.Sin((1.0 - t) * angle) / Math.Sin(angle);
                wb = Math.Sin(t * angle) / Math.Sin(angle);
            }

            wb *= sign;
            double rx = wa * a.x + wb * b.x, ry = wa * a.y + wb * b.y, rz = wa * a.z + wb * b.z, rw = wa * a.w + wb * b.w;
            double length = Math.Sqrt(rx * rx + ry * ry + rz * rz + rw * rw);
            return new Quaternion((float)(rx / length), (float)(ry / length), (float)(rz / length), (float)(rw / length));
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        /// <summary>Wraps t into 0..length.</summary>
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
    }

    /// <summary>
    /// Base of every engine object. Live objects are kept in creation order, and a destroyed one
    /// compares equal to null, as the engine's own objects do.
    /// </summary>
    public class Object
    {
        private static readonly List<Object> Live = new();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = string.Empty;

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>The active components of T in the current scene, in creation order.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return All<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>Host control: destroys the object, and for a game object its components and children.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component c in All<Component>().Where(c => c.transform.IsChildOf(go.transform)).ToArray())
                {
                    c.gameObject.Kill();
                    c.Kill();
                }
            }

            obj.Kill();
        }

        /// <summary>Every live object of type T, active or not, in creation order.</summary>
        internal static IEnumerable<T> All<T>() => Live.OfType<T>();

        private void Kill()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        public static bool operator ==(Object? a, Object? b)
        {
            if (a is null) return b is null || b._destroyed;
            if (b is null) return a._destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o && this == o;

        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        private bool _active = true;

        /// <summary>Host control: makes a game object with its transform.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public int layer { get; set; }

        public Transform transform { get; }

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Host control: deactivates or reactivates the object and its children.</summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>Host control: adds a component of type T.</summary>
        public T AddComponent<T>() where T : Component, new() => new T { gameObject = this };

        /// <summary>This object's components and those of all its descendants.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return All<Component>().Where(c => c.transform.IsChildOf(transform)
                && (includeInactive || c.gameObject.activeInHierarchy)).OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }

        /// <summary>Host side: the rotation a Rigidbody reads and writes.</summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform? parent { get; set; }

        /// <summary>True for this transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform? t = this; t != null; t = t.parent)
            {
                if (t == parent) return true;
            }

            return false;
        }
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate,
    }

    /// <summary>A physics body; its pose is its transform's.</summary>
    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public void WakeUp()
        {
        }
    }

    /// <summary>The frame's times; the host sets them before each frame.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; }

        public static float unscaledTime { get; set; }
    }

    public enum KeyCode
    {
        LeftArrow,
        RightArrow,
        Home,
        End,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Pressed = new();

        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);

        /// <summary>Host control: the key reads as pressed until the frame's keys are cleared.</summary>
        public static void Press(KeyCode key) => Pressed.Add(key);

        /// <summary>Host control: called at the end of each frame.</summary>
        public static void ClearKeys() => Pressed.Clear();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
    }

    public enum TextClipping
    {
        Overflow,
        Clip,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(1, 1, TextureFormat.RGBA32, false);

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Texture2D? background { get; set; }

        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public TextClipping clipping { get; set; }

        public RectOffset? border { get; set; }

        public GUIStyleState normal { get; } = new();

        public GUIStyleState hover { get; } = new();

        public GUIStyleState active { get; } = new();

        public GUIStyleState focused { get; } = new();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();

        public GUIStyle button { get; } = new();
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        Repaint = 7,
        Used = 12,
    }

    public class Event
    {
        /// <summary>The event of the running GUI pass; the host sets it.</summary>
        public static Event? current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public void Use() => type = EventType.Used;
    }

    /// <summary>Immediate-mode GUI; the texts of each pass are kept for the host to read.</summary>
    public static class GUI
    {
        /// <summary>Host side: the labels and button captions drawn since the host last cleared it.</summary>
        public static List<string> Drawn { get; } = new();

        public static int depth { get; set; }

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new();

        public static void DrawTexture(Rect position, Texture2D? image)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);

        /// <summary>True when the current event is a mouse down inside the rect, which it then uses.</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(text);
            Event? e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    using System.Linq;

    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new Scene { handle = 1 };

        public static Scene GetActiveScene() => _active;

        /// <summary>Host control: destroys every game object and makes a new active scene.</summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject go in Object.All<GameObject>().ToArray())
            {
                Object.Destroy(go);
            }

            _active = new Scene { handle = _active.handle + 1 };
        }
    }
}
