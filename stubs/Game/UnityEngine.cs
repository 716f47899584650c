// Stand-in for the Unity engine (UnityEngine, TMPro, Unity Localization): objects and behaviours,
// the frame loop, input, time, the IMGUI calls the plugin draws with, and the system language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable 660, 661
    public class Object
    {
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if ((object)obj == null) return;
            // Destroyed objects equal null at once here; Unity destroys at the end of the frame.
            obj.destroyed = true;
            if (obj is GameObject go) foreach (Component c in go.components) c.destroyed = true;
        }
    }
#pragma warning restore 660, 661

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The name is ignored, unlike Unity, which sets GameObject.name.
        /// </summary>
        public GameObject(string name) { }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Creates the component and calls its Awake, as Unity does.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Behaviours.Add(b);
            Engine.Call(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in gameObject.components) if (c is T t) return t;
            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The engine's frame loop, shared by the example host and the tests.</summary>
    public static class Engine
    {
        public static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

        /// <summary>Runs one frame of dt seconds with the keys in Input.Down pressed, then clears them.</summary>
        public static void Frame(float dt)
        {
            Time.time += dt;
            GUI.Drawn.Clear();
            Behaviours.RemoveAll(b => b == null);
            var live = Behaviours.ToArray();
            // Start is never called in this loop, unlike Unity, which calls it before a
            // behaviour's first Update.
            foreach (var b in live) if (b != null && b.enabled) Call(b, "Update");
            Event.current = new Event();
            // OnGUI runs once per frame with an empty event; Unity calls it once for each GUI
            // event.
            foreach (var b in live) if (b != null && b.enabled) Call(b, "OnGUI");
            Event.current = null;
            Input.Down.Clear();
        }
    }

    public static class Time
    {
        public static float time;
    }

    public static class Input
    {
        /// <summary>Keys pressed this frame, and keys held down.</summary>
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetKey(KeyCode key) => Held.Contains(key) || Down.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Space = 32,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size here; Unity reports the real screen.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class GUI
    {
        /// <summary>What GUI.Label drew this frame, in draw order (the "screen").</summary>
        public static readonly List<string> Drawn = new List<string>();

        public static GUISkin skin = new GUISkin();

        /// <summary>
        /// Nothing is drawn; the text is only recorded, and position and style are ignored.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public sealed class Event
    {
        public static Event current;
    }

    public enum TextAnchor { MiddleLeft }

    public enum FontStyle { Normal, Bold }

    public enum SystemLanguage { Chinese, English, ChineseSimplified, ChineseTraditional, Unknown }

    public static class Application
    {
        /// <summary>Follows the machine's UI culture.</summary>
        public static SystemLanguage systemLanguage
        {
            get
            {
                string name = CultureInfo.CurrentUICulture.Name.ToLowerInvariant();
                if (name == "en" || name.StartsWith("en-")) return SystemLanguage.English;
                // Every language other than English and Chinese gives Unknown here; Unity returns
                // the matching language.
                if (name != "zh" && !name.StartsWith("zh-")) return SystemLanguage.Unknown;
                foreach (string part in name.Split('-'))
                {
                    if (part == "hans" || part == "cn" || part == "sg") return SystemLanguage.ChineseSimplified;
                    if (part == "hant" || part == "tw" || part == "hk" || part == "mo") return SystemLanguage.ChineseTraditional;
                }
                return SystemLanguage.Chinese;
            }
        }
    }
}

namespace UnityEngine.Localization
{
    public sealed class Locale
    {
        public Locale(string code) { Identifier = new LocaleIdentifier { Code = code }; }

        public LocaleIdentifier Identifier { get; }
    }

    public sealed class LocaleIdentifier
    {
        public string Code { get; internal set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// <summary>Null until the game selects a locale.</summary>
        public static Locale SelectedLocale { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Object
    {
        public string text { get; set; }
    }
}
