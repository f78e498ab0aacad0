// Stand-in for the Unity engine (UnityEngine): only the members that the editor scripts call, with
// plain behaviour. One open scene of root GameObjects; no hierarchy maths (a position is what was set).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using StbImageSharp;
using StbImageWriteSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where the editor can have several scenes, this stub has a single scene of root
    /// objects.
    /// </summary>
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => $"{name} ({GetType().Name})";

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        /// <summary>Active objects of the open scene only, as the editor gives them.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            var objects = SceneManager.GetActiveScene().GetRootGameObjects()
                .SelectMany(root => root.GetComponentsInChildren<Transform>())
                .Select(t => t.gameObject);
            if (type == typeof(GameObject))
            {
                return objects.ToArray();
            }
            return objects.SelectMany(o => o.components).Where(type.IsInstanceOfType).ToArray();
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                SceneManager.GetActiveScene().roots.Remove(gameObject);
                foreach (var t in gameObject.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.destroyed = true;
                    t.gameObject.components.ForEach(c => c.destroyed = true);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else
            {
                obj.destroyed = true;
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public string tag = "Untagged";

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            AddComponent<Transform>();
            SceneManager.GetActiveScene().roots.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _active = value;

        public bool CompareTag(string value) => tag == value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        public static GameObject Find(string name) => FindObjectsOfType<GameObject>().FirstOrDefault(o => o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(transform, result, includeInactive);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> result, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeSelf)
            {
                return;
            }
            result.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children)
            {
                Collect(child, result, includeInactive);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value)
        {
            var roots = SceneManager.GetActiveScene().roots;
            if (_parent != null) _parent.children.Remove(this); else roots.Remove(gameObject);
            _parent = value;
            if (_parent != null) _parent.children.Add(this); else roots.Add(gameObject);
        }

        public int GetSiblingIndex() => _parent != null ? _parent.children.IndexOf(this) : SceneManager.GetActiveScene().roots.IndexOf(gameObject);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class TextAsset : Object
    {
        internal string path;

        public string text => File.ReadAllText(path);

        public byte[] bytes => File.ReadAllBytes(path);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y) : this(x, y, 0) { }

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static Vector3 one => new Vector3(1, 1, 1);

        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }

        public virtual int height { get; protected set; }
    }

    /// <summary>
    /// Holds its pixels row by row; PNG and JPEG go through StbImageSharp and StbImageWriteSharp. A
    /// texture asset is readable only when its importer's Read/Write flag was on when it was imported.
    /// </summary>
    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public bool isReadable { get; internal set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip chain arguments are ignored in this stub, and the pixels are always
        /// held as float colours, unlike Unity, which allocates storage in the given format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public Color[] GetPixels() => isReadable ? (Color[])_pixels.Clone() : throw new InvalidOperationException($"Texture '{name}' is not readable: its import settings have Read/Write off.");

        /// <summary>
        /// Takes an array of any length without checking it against width times height, unlike
        /// Unity, which rejects an array of the wrong size.
        /// </summary>
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        /// <summary>
        /// Does nothing in this stub because the pixels only live in memory, whereas Unity's Apply
        /// uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>
        /// Returns true whenever it returns, unlike Unity, which returns false for data it cannot
        /// load.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            var image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            _pixels = new Color[width * height];
            for (int i = 0; i < _pixels.Length; i++)
            {
                _pixels[i] = new Color(image.Data[i * 4] / 255f, image.Data[i * 4 + 1] / 255f, image.Data[i * 4 + 2] / 255f, image.Data[i * 4 + 3] / 255f);
            }
            return true;
        }

        /// <summary>
        /// Encodes without checking isReadable, unlike GetPixels here and unlike Unity, whose
        /// EncodeToPNG also needs a readable texture.
        /// </summary>
        public byte[] EncodeToPNG()
        {
            var data = new byte[width * height * 4];
            for (int i = 0; i < _pixels.Length; i++)
            {
                var c = _pixels[i];
                data[i * 4] = ToByte(c.r);
                data[i * 4 + 1] = ToByte(c.g);
                data[i * 4 + 2] = ToByte(c.b);
                data[i * 4 + 3] = ToByte(c.a);
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        private static byte ToByte(float value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        /// <summary>
        /// True only for a property whose texture was set through SetTexture, unlike Unity, where
        /// the material's shader decides which properties exist.
        /// </summary>
        public bool HasProperty(string propertyName) => _textures.ContainsKey(propertyName);

        public Texture GetTexture(string propertyName) => _textures.TryGetValue(propertyName, out var texture) ? texture : null;

        public void SetTexture(string propertyName, Texture texture) => _textures[propertyName] = texture;
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);

        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

        public static int ClosestPowerOfTwo(int value)
        {
            if (value <= 1) return 1;
            int lower = 1 << (31 - System.Numerics.BitOperations.LeadingZeroCount((uint)value));
            int upper = lower << 1;
            return value - lower < upper - value ? lower : upper;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        /// <summary>The host's hook: who shows a page that the editor opens in the browser.</summary>
        public static event Action<string> URLOpened;

        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets").Replace('\\', '/');

        /// <summary>
        /// Opens no browser, unlike Unity: it only prints the URL and raises URLOpened.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
            URLOpened?.Invoke(url);
        }
    }

    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public static void SetInt(string key, int value) => _ints[key] = value;

        public static int GetInt(string key, int defaultValue = 0) => _ints.TryGetValue(key, out var value) ? value : defaultValue;

        /// <summary>
        /// Writes nothing, so values last only as long as the process, unlike Unity, which stores
        /// them persistently.
        /// </summary>
        public static void Save() { }
    }

    public static class GUILayout
    {
        /// <summary>True once for the button that the host clicked (EditorHost.Click).</summary>
        public static bool Button(string text) => UnityEditor.EditorHost.TakeClick(text);

        /// <summary>The text that the host typed (EditorHost.Type), else the text as it was.</summary>
        public static string TextField(string text) => UnityEditor.EditorHost.TakeTyped() ?? text;
    }

    public class AsyncOperation
    {
        private Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        /// <summary>Fires once the operation is done; at once for a late subscriber.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            _completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public class Scene
    {
        internal readonly List<GameObject> roots = new List<GameObject>();

        public GameObject[] GetRootGameObjects() => roots.ToArray();
    }

    public static class SceneManager
    {
        private static Scene _scene = new Scene();

        public static Scene GetActiveScene() => _scene;

        /// <summary>Opens a new, empty scene; the objects of the scene that was open are destroyed.</summary>
        public static Scene CreateScene(string name)
        {
            foreach (var root in _scene.GetRootGameObjects())
            {
                Object.DestroyImmediate(root);
            }
            return _scene = new Scene();
        }
    }
}
