// Stand-in for the Unity editor (UnityEditor, UnityEditor.PackageManager): the members that the
// editor scripts call, plain behaviour. AssetDatabase works over the files of the project folder (the
// current directory, as in the editor). Dialogs and the progress bar print to the console; the folder
// panel, the two-button dialog, buttons and text fields answer what the host set in EditorHost.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MenuItem : Attribute
    {
        public string menuItem;

        public MenuItem(string itemName)
        {
            menuItem = itemName;
        }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction update;

        /// <summary>Runs the [MenuItem] method of that path in the loaded editor assemblies.</summary>
        public static bool ExecuteMenuItem(string menuItemPath)
        {
            string editor = typeof(MenuItem).Assembly.GetName().Name;
            var method = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == editor))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<MenuItem>()?.menuItem == menuItemPath);
            method?.Invoke(null, null);
            return method != null;
        }
    }

    public class EditorWindow : ScriptableObject
    {
        internal static readonly List<EditorWindow> openWindows = new List<EditorWindow>();

        public static T GetWindow<T>() where T : EditorWindow, new()
        {
            var window = openWindows.OfType<T>().FirstOrDefault();
            if (window == null)
            {
                window = CreateInstance<T>();
                openWindows.Add(window);
            }
            window.Focus();
            return window;
        }

        public void Focus() => Console.WriteLine($"[window] {GetType().Name}");

        public void Close() => openWindows.Remove(this);
    }

    public static class EditorUtility
    {
        public static bool DisplayDialog(string title, string message, string ok)
        {
            EditorHost.dialogs.Add(title + ": " + message);
            Console.WriteLine($"[dialog] {title}: {message} [{ok}]");
            return true;
        }

        public static bool DisplayDialog(string title, string message, string ok, string cancel)
        {
            EditorHost.dialogs.Add(title + ": " + message);
            Console.WriteLine($"[dialog] {title}: {message} [{ok}/{cancel}] -> {(EditorHost.dialogAnswer ? ok : cancel)}");
            return EditorHost.dialogAnswer;
        }

        public static void DisplayProgressBar(string title, string info, float progress) => Console.WriteLine($"[progress] {title}: {info} {progress:P0}");

        public static void ClearProgressBar() { }

        public static string SaveFolderPanel(string title, string folder, string defaultName)
        {
            Console.WriteLine($"[folder panel] {title} -> {EditorHost.folderPanelAnswer}");
            return EditorHost.folderPanelAnswer;
        }

        public static void SetDirty(Object target) { }
    }

    public static class Selection
    {
        public static GameObject activeGameObject { get; set; }
    }

    public static class EditorPrefs
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue = "") => _strings.TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => _strings[key] = value;
    }

    public static class FileUtil
    {
        public static string GetUniqueTempPathInProject() => "Temp/UnityTempFile-" + Guid.NewGuid().ToString("N");
    }

    public enum ImportAssetOptions
    {
        Default = 0,
        ForceUpdate = 1,
    }

    public enum TextureImporterType
    {
        Default = 0,
        NormalMap = 1,
    }

    public class AssetImporter : Object
    {
        private static readonly Dictionary<string, AssetImporter> _importers = new Dictionary<string, AssetImporter>();

        public string assetPath { get; private set; }

        public void SaveAndReimport() => AssetDatabase.ImportAsset(assetPath);

        /// <summary>A TextureImporter kept per image path; null for other files.</summary>
        public static AssetImporter GetAtPath(string path)
        {
            var key = AssetDatabase.Key(path);
            if (!_importers.TryGetValue(Path.GetFullPath(key), out var importer) && AssetDatabase.IsImage(key) && File.Exists(key))
            {
                importer = _importers[Path.GetFullPath(key)] = new TextureImporter { assetPath = key };
            }
            return importer;
        }
    }

    public class TextureImporter : AssetImporter
    {
        public int maxTextureSize = 2048;
        public TextureImporterType textureType = TextureImporterType.Default;
        public bool isReadable;

        public bool DoesSourceTextureHaveAlpha()
        {
            using var stream = File.OpenRead(assetPath);
            var info = StbImageSharp.ImageInfo.FromStream(stream);
            return info?.ColorComponents is StbImageSharp.ColorComponents.RedGreenBlueAlpha or StbImageSharp.ColorComponents.GreyAlpha;
        }
    }

    public static class AssetDatabase
    {
        private static readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();
        private static readonly Dictionary<Object, string> _paths = new Dictionary<Object, string>();
        private static readonly HashSet<string> _created = new HashSet<string>();

        /// <summary>A path as the editor names it: below the project folder, with forward slashes.</summary>
        internal static string Key(string path)
        {
            var full = Path.GetFullPath(path);
            var project = Path.GetFullPath(Directory.GetCurrentDirectory()) + Path.DirectorySeparatorChar;
            return (full.StartsWith(project) ? full.Substring(project.Length) : full).Replace('\\', '/');
        }

        internal static bool IsImage(string path) => new[] { ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(path).ToLowerInvariant());

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            if (string.IsNullOrEmpty(assetPath))
            {
                return null;
            }
            var key = Key(assetPath);
            if (!_loaded.TryGetValue(Path.GetFullPath(key), out var asset))
            {
                if (!File.Exists(key))
                {
                    return null;
                }
                if (IsImage(key))
                {
                    var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(key) };
                    Import(texture, key);
                    asset = texture;
                }
                else
                {
                    asset = new TextAsset { name = Path.GetFileNameWithoutExtension(key), path = key };
                }
                _loaded[Path.GetFullPath(key)] = asset;
                _paths[asset] = key;
            }
            return asset as T;
        }

        public static string GetAssetPath(Object assetObject) => assetObject != null && _paths.TryGetValue(assetObject, out var path) ? path : "";

        public static string AssetPathToGUID(string path) => string.IsNullOrEmpty(path) ? "" : Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Key(path)))).ToLowerInvariant();

        /// <summary>Records the object at the path and writes a file there.</summary>
        public static void CreateAsset(Object asset, string path)
        {
            var key = Key(path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(key)));
            File.WriteAllText(key, $"--- {asset.GetType().Name}\nname: {asset.name}\n");
            _loaded[Path.GetFullPath(key)] = asset;
            _paths[asset] = key;
            _created.Add(Path.GetFullPath(key));
        }

        /// <summary>
        /// A loaded texture is reimported in place, as the editor keeps the object: its pixels and its
        /// Read/Write flag come from the file and its importer again. Other assets load anew.
        /// </summary>
        public static void ImportAsset(string path, ImportAssetOptions options = ImportAssetOptions.Default)
        {
            if (_loaded.TryGetValue(Path.GetFullPath(path), out var asset) && asset is Texture2D texture && File.Exists(path))
            {
                Import(texture, path);
                return;
            }
            _loaded.Remove(Path.GetFullPath(path));
        }

        /// <summary>The texture's pixels from the file, and its Read/Write flag from the file's importer.</summary>
        private static void Import(Texture2D texture, string path)
        {
            texture.LoadImage(File.ReadAllBytes(path));
            texture.isReadable = ((TextureImporter)AssetImporter.GetAtPath(path)).isReadable;
        }

        public static void Refresh()
        {
            foreach (var key in _loaded.Keys.Where(k => !_created.Contains(k)).ToList())
            {
                _loaded.Remove(key);
            }
        }
    }

    /// <summary>
    /// The host's part of the editor: the answers to its prompts, and the loop that runs the main
    /// thread (posted continuations, EditorApplication.update, OnGUI of the open windows).
    /// </summary>
    public static class EditorHost
    {
        internal static readonly List<string> dialogs = new List<string>();
        internal static bool dialogAnswer = true;
        internal static string folderPanelAnswer = "";
        private static readonly List<string> _clicks = new List<string>();
        private static string _typed;
        private static List<string> _buttons = new List<string>();
        private static List<string> _drawn = new List<string>();
        private static readonly MainThreadContext _context = new MainThreadContext();

        /// <summary>The dialogs shown so far, as "title: message".</summary>
        public static IReadOnlyList<string> Dialogs => dialogs;

        /// <summary>The folder that the folder panel answers ("" is cancel).</summary>
        public static void AnswerFolderPanel(string folder) => folderPanelAnswer = folder;

        /// <summary>What a two-button dialog answers: true for its first button.</summary>
        public static void AnswerDialogs(bool yes) => dialogAnswer = yes;

        /// <summary>Clicks the button with that label in the next OnGUI that draws it.</summary>
        public static void Click(string label) => _clicks.Add(label);

        /// <summary>Types text into the next text field that is drawn.</summary>
        public static void Type(string text) => _typed = text;

        public static IEnumerable<EditorWindow> OpenWindows => EditorWindow.openWindows.ToArray();

        /// <summary>The labels of the buttons drawn in the last pass over the open windows.</summary>
        public static IReadOnlyList<string> Buttons => _drawn.ToArray();

        internal static bool TakeClick(string label)
        {
            _buttons.Add(label);
            return _clicks.Remove(label);
        }

        internal static string TakeTyped()
        {
            var typed = _typed;
            _typed = null;
            return typed;
        }

        /// <summary>
        /// Runs the action on the editor's main thread, then pumps until nothing is left to do or
        /// the time is up. Returns false on a timeout.
        /// </summary>
        public static bool Run(Action action, int timeoutSeconds = 120)
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(_context);
            try
            {
                action();
                var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
                while (DateTime.Now < deadline)
                {
                    bool worked = _context.RunPosted();
                    EditorApplication.update?.Invoke();
                    _buttons = new List<string>();
                    foreach (var window in EditorWindow.openWindows.ToArray())
                    {
                        window.GetType().GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(window, null);
                    }
                    _drawn = _buttons;
                    if (!worked && _context.pending == 0 && EditorApplication.update == null && _clicks.Count == 0)
                    {
                        return true;
                    }
                    Thread.Sleep(5);
                }
                return false;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            internal int pending;

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void OperationStarted() => Interlocked.Increment(ref pending);

            public override void OperationCompleted() => Interlocked.Decrement(ref pending);

            internal bool RunPosted()
            {
                bool worked = false;
                while (_queue.TryDequeue(out var item))
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                    }
                    worked = true;
                }
                return worked;
            }
        }
    }
}

namespace UnityEditor.PackageManager
{
    public class PackageInfo
    {
        public string name { get; private set; }

        public string version { get; private set; }

        /// <summary>Reads the package.json shipped beside the assembly.</summary>
        public static PackageInfo FindForAssembly(Assembly assembly)
        {
            var path = Path.Combine(Path.GetDirectoryName(assembly.Location), "package.json");
            if (!File.Exists(path))
            {
                return null;
            }
            var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path));
            return new PackageInfo { name = (string)json["name"], version = (string)json["version"] };
        }
    }
}
