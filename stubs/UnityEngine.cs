// Stand-in for the Unity engine: objects and components, scenes, a frame loop, box raycasts, UI, events and the keyboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        private static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        internal static void Call(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);

        /// <summary>
        /// Unlike Unity, which defers destruction to the end of the frame, this stub destroys at
        /// once: it recurses into children, calls OnDestroy, and unlinks the object from its parent
        /// and from the object list before returning.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in g.components)
                {
                    Call(c, "OnDestroy");
                    c.destroyed = true;
                }
                g.transform.parentTransform?.children.Remove(g.transform);
                GameObject.all.Remove(g);
            }
            o.destroyed = true;
        }

        /// <summary>
        /// The stub casts to GameObject, so passing a component throws InvalidCastException; Unity
        /// accepts a component and keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) => ((GameObject)o).persistent = true;

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) =>
            GameObject.all.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            all.Add(this);
            transform = (Transform)AddComponent(types.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parentTransform == null || transform.parentTransform.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Call(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// The stub ignores includeInactive and also searches inactive children, unlike Unity,
        /// which skips them when the flag is false.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T c in components.OfType<T>()) return c;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parentTransform)
            {
                foreach (T c in t.gameObject.components.OfType<T>()) return c;
            }
            return default;
        }

        public static GameObject Find(string path)
        {
            string[] names = path.Trim('/').Split('/');
            GameObject found = all.Find(g => g.transform.parentTransform == null && g.name == names[0]);
            for (int i = 1; i < names.Length && found != null; i++) found = found.transform.children.Find(c => c.gameObject.name == names[i])?.gameObject;
            return found;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 forwardDirection = new Vector3(0f, 0f, 1f);

        public Vector3 localPosition;

        /// <summary>
        /// The world position is just the sum of the parents' local positions; unlike Unity, parent
        /// rotation and scale are ignored.
        /// </summary>
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform == null ? value : value - parentTransform.position;
        }

        public Vector3 forward
        {
            get => forwardDirection;
            set => forwardDirection = value.normalized;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }

    public class Shader
    {
        /// <summary>
        /// In this stub, any name yields a new Shader; Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new Shader();
    }

    public class Material
    {
        public Material(Shader shader)
        {
        }
    }

    public class LineRenderer : Component
    {
        private Vector3[] positions = new Vector3[0];
        public Material material;
        public Color startColor, endColor;
        public float widthMultiplier;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPositions(Vector3[] points) => positions = (Vector3[])points.Clone();

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class BoxCollider : Component
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Unlike Unity, only BoxColliders are tested, as axis-aligned boxes with no rotation, and
        /// layers and triggers are ignored.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            direction = direction.normalized;
            hit = new RaycastHit { distance = maxDistance };
            bool any = false;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                Vector3 low = box.transform.position - box.size * 0.5f, high = low + box.size, normal = default;
                float near = 0f, far = hit.distance;
                for (int i = 0; i < 3 && near <= far; i++)
                {
                    if (direction[i] == 0f)
                    {
                        if (origin[i] < low[i] || origin[i] > high[i]) far = -1f;
                        continue;
                    }
                    float enter = ((direction[i] > 0f ? low[i] : high[i]) - origin[i]) / direction[i];
                    float exit = ((direction[i] > 0f ? high[i] : low[i]) - origin[i]) / direction[i];
                    if (enter > near)
                    {
                        near = enter;
                        normal = default;
                        normal[i] = direction[i] > 0f ? -1f : 1f;
                    }
                    far = Math.Min(far, exit);
                }
                if (near > far || normal.magnitude == 0f) continue;
                hit = new RaycastHit { point = origin + direction * near, normal = normal, distance = near };
                any = true;
            }
            return any;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => default;

        public static Vector2 one => new Vector2(1f, 1f);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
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

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set
            {
                if (i == 0) x = value;
                else if (i == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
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

    public static class ColorUtility
    {
        /// <summary>
        /// Only strings starting with "#" followed by 3, 6 or 8 hex digits parse here; Unity also
        /// accepts named colors such as "red" and 4-digit hex.
        /// </summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            string hex = text != null && text.StartsWith("#") ? text.Substring(1) : "";
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length == 6) hex += "FF";
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, null, out uint v)) return false;
            color = new Color((v >> 24) / 255f, (v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color c) => string.Concat(new[] { c.r, c.g, c.b }.Select(v => ((int)Math.Round(v * 255f)).ToString("X2")));
    }

    public static class Time
    {
        public static float deltaTime, unscaledTime;
    }

    public static class Engine
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (b == null || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started)
                {
                    b.started = true;
                    Object.Call(b, "Start");
                }
                Object.Call(b, "Update");
            }
            Keyboard.current.pressed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public enum LoadSceneMode
    {
        Single
    }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// The name is ignored, and the load happens at once rather than on a later frame as in
        /// Unity: non-persistent root objects are destroyed, then sceneLoaded fires.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (GameObject g in GameObject.all.ToArray().Where(g => g.transform.parentTransform == null && !g.persistent)) Object.Destroy(g);
            sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta;
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame;
    }

    public class Keyboard
    {
        internal readonly HashSet<Key> pressed = new HashSet<Key>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => new KeyControl { wasPressedThisFrame = pressed.Contains(key) };

        public void Press(Key key) => pressed.Add(key);
    }
}
