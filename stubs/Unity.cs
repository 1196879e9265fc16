// Stand-in for the Unity engine (UnityEngine, .UI, .SceneManagement, .Localization, TMPro): a plain
// GameObject tree, components, a frame loop with coroutines and time. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string _name;
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Destruction here happens at once, with OnDestroy run on the spot, whereas Unity defers
        /// it to the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Cast<Transform>().ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components.ToList()) Destroy(c);
                go.destroyed = true;
            }
            else if (o is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour mb) Engine.Call(mb, "OnDestroy");
            }
        }

        /// <summary>
        /// Searches only the MonoBehaviours registered with Engine and includes those on inactive
        /// objects, whereas Unity's default call skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.Behaviours.Where(b => b).OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Component => FindObjectsOfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool _active = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only sets the flag: no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once even on an inactive object, and OnEnable never runs, unlike Unity,
        /// which waits for activation.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Behaviours.Add(mb);
                Engine.Call(mb, "Awake");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.GetComponent<T>() is { } found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() =>
            gameObject.components.OfType<T>()
                .Concat(transform.Cast<Transform>().SelectMany(child => child.GetComponentsInChildren<T>())).ToArray();
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> _children = new();
        public Transform parent { get; private set; }
        public Vector3 localEulerAngles;

        /// <summary>
        /// worldPositionStays is ignored here; Unity adjusts local values to keep the world
        /// position.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child's exact name; Unity's Find also follows paths with slashes.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => _children.GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Each yield waits exactly one frame whatever it yields, so WaitForSeconds or a nested
        /// routine is not honoured as in Unity; only the owner's destruction stops it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this, routine = routine };
            // As in the engine, the routine runs to its first yield at once.
            if (routine.MoveNext()) Engine.Coroutines.Add(c);
            return c;
        }
    }

    public class ScriptableObject : Object { }

    /// <summary>The frame loop; the stand-in's hook for whoever drives the game.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static void Call(MonoBehaviour mb, string method)
        {
            var key = (mb.GetType(), method);
            if (!Methods.TryGetValue(key, out var info))
            {
                for (var t = mb.GetType(); info is null && t is not null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = info;
            }
            info?.Invoke(mb, null);
        }

        /// <summary>Runs frames: Start once, then Update and LateUpdate, then the coroutines.</summary>
        public static void Frame(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += Time.deltaTime;
                Time.realtimeSinceStartupAsDouble += Time.deltaTime;
                Behaviours.RemoveAll(b => !b);
                var live = Behaviours.ToList();
                bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;
                foreach (var b in live.Where(b => Runs(b) && !b.started))
                {
                    b.started = true;
                    Call(b, "Start");
                }
                foreach (var b in live.Where(b => Runs(b) && b.started)) Call(b, "Update");
                foreach (var b in live.Where(b => Runs(b) && b.started)) Call(b, "LateUpdate");
                foreach (var c in Coroutines.ToList())
                    if (!c.owner || !c.routine.MoveNext()) Coroutines.Remove(c);
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Wait(float seconds) => Frame((int)Math.Ceiling(seconds / Time.deltaTime));

        /// <summary>Destroys every object, as when the game quits.</summary>
        public static void Reset()
        {
            foreach (var b in Behaviours.ToList()) Object.Destroy(b ? b.gameObject : null);
            Behaviours.Clear();
            Coroutines.Clear();
        }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed per frame, whereas Unity's deltaTime varies from frame to frame.
        /// </summary>
        public const float deltaTime = 0.1f;
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class Application
    {
        public static string persistentDataPath;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 up => new(0f, 1f);
        public static Vector2 right => new(1f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public record struct Vector3(float x, float y, float z);
    public record struct Vector4(float x, float y, float z, float w);

    public record struct Color(float r, float g, float b, float a = 1f);

    public static class Mathf
    {
        public const float Rad2Deg = 180f / MathF.PI;
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
    }
}

namespace UnityEngine.SceneManagement
{
    public record struct Scene(string name);

    public static class SceneManager
    {
        static Scene _active;
        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// The switch and the event happen at once and no objects are destroyed, whereas Unity
        /// finishes loading in the next frame and, in single mode, destroys the old scene's
        /// objects.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var previous = _active;
            _active = new Scene(sceneName);
            activeSceneChanged?.Invoke(previous, _active);
        }
    }
}

namespace UnityEngine.Localization
{
    public record struct LocaleIdentifier(string Code);

    public class Locale
    {
        public LocaleIdentifier Identifier;
        public Locale(string code) => Identifier = new LocaleIdentifier(code);
    }

    public class LocalizedString
    {
        readonly string _english, _russian;
        public LocalizedString(string english, string russian) { _english = english; _russian = russian; }
        public string GetLocalizedString() =>
            Settings.LocalizationSettings.SelectedLocale?.Identifier.Code.StartsWith("ru") == true ? _russian : _english;
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}

namespace TMPro
{
    public enum TextWrappingModes { Normal, NoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 24f;
        public bool enableAutoSizing = true, richText = true;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public UnityEngine.Vector4 margin;
    }
}
