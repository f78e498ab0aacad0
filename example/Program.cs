// The host's part of the editor: opens a project folder as the editor would, runs one menu item,
// answers the editor's prompts from the arguments, pumps the editor until nothing is left to do, and
// prints what came out.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using ALVERIX.VketCloudSDK.Builder.Components;
using ALVERIX.VketCloudSDK.Core;
using ALVERIX.VketCloudSDK.Pipeline;
using Newtonsoft.Json;
using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Every command first makes the project folder the current directory, then runs through the
/// editor's menu as a user would; exit code 0 means the command ran, and 2 means the arguments were
/// wrong.
/// </summary>
public static class Program
{
    const string Usage = "usage: <project folder> import [--into <folder under Assets>] [--pick <json file name>]\n" +
                         "       <project folder> build\n" +
                         "       <project folder> upload --server <URL> [--no]";

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // PathManager builds the Release and Upload folders from the current directory, and
        // relative paths such as Assets resolve against it, so this must come before anything
        // else.
        Directory.SetCurrentDirectory(args[0]);
        // Finds a flag and returns the argument after it, or null if the flag is absent or last.
        // The check i > 0 also rejects -1 (not found); e.g. proj import --into Assets/World
        // returns Assets/World.
        string Option(string name) => Array.IndexOf(args, name) is int i && i > 0 && i + 1 < args.Length ? args[i + 1] : null;

        switch (args[1])
        {
            case "import":
                // The folder answer is registered before the menu item runs; relative folders
                // resolve against the project folder, and Assets is the default.
                EditorHost.AnswerFolderPanel(Path.GetFullPath(Option("--into") ?? "Assets"));
                // --pick is optional: without it no file name is clicked ahead of the import.
                if (Option("--pick") is string pick)
                {
                    EditorHost.Click(pick);
                }
                Run("World SDK/Import World");
                // The scene and the settings are printed only after Run has pumped the editor
                // until it was idle or timed out.
                PrintScene();
                PrintSetting();
                return 0;
            case "build":
                // The build runs over the scene as LayOutScene leaves it: the settings object plus
                // the Stage field.
                LayOutScene();
                Run("World SDK/Build");
                // The list comes from the Release folder, which SDKMenu.Build fills from the
                // project template when the folder is missing.
                PrintRelease(PathManager.GetReleaseFolderPath);
                return 0;
            case "upload":
                string server = Option("--server");
                // upload cannot run without --server; it fails like any other usage error.
                if (server == null)
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                // All three endpoints point at the one server; the world list is the server plus
                // /v1/licenses/worlds.
                AssetUploader.VketCloudBaseUrl = server;
                AssetUploader.VketCloudUploaderUrl = server;
                AssetUploader.VketCloudWorldIDUrl = server + "/v1/licenses/worlds";
                // Dialogs are answered yes unless --no appears anywhere in the arguments.
                EditorHost.AnswerDialogs(!args.Contains("--no"));
                // SignIn handles every URL the editor opens, and the sign-in page is one of them.
                Application.URLOpened += SignIn;
                LayOutScene();
                // With no token under this key the upload runs twice: LoginManager stores the
                // refresh token under the same key after a good login, so the second run can find
                // it.
                if (string.IsNullOrEmpty(EditorPrefs.GetString("VketCloudSDKUserToken")))
                {
                    Run("World SDK/Upload World");
                }
                Run("World SDK/Upload World");
                // If a button is on offer after the upload, the first one is clicked and the
                // editor is pumped again with the same limit of 600 that Run uses.
                if (EditorHost.Buttons.FirstOrDefault() is string world)
                {
                    Console.WriteLine($"[click] {world}");
                    EditorHost.Run(() => EditorHost.Click(world), 600);
                }
                // The dialogs are printed even if no button was clicked, so the output shows how
                // the upload ended.
                Console.WriteLine("Dialogs:");
                foreach (var dialog in EditorHost.Dialogs)
                {
                    Console.WriteLine("  " + dialog);
                }
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>
    /// Runs one menu item through EditorHost.Run, which returns false when the limit of 600 is
    /// reached. A timeout is only reported; the caller carries on and still returns 0.
    /// </summary>
    static void Run(string menuItem)
    {
        Console.WriteLine($"[menu] {menuItem}");
        if (!EditorHost.Run(() => EditorApplication.ExecuteMenuItem(menuItem), 600))
        {
            Console.Error.WriteLine("Timed out.");
        }
    }

    /// <summary>As the user: reads the code off the sign-in page and pastes it into the login window.</summary>
    static void SignIn(string url)
    {
        // Blocks on the request with .Result, because the URLOpened event expects a synchronous
        // handler.
        string page = new HttpClient().GetStringAsync(url).Result;
        // Takes the text of the first code element on the page; with no match Groups[1].Value is
        // empty, so an empty code gets typed.
        string code = Regex.Match(page, "<code>([^<]+)</code>").Groups[1].Value;
        Console.WriteLine($"[type] {code}");
        EditorHost.Type(code);
        // The Login label matches the button in LoginManager.OnGUI, which submits the text typed
        // just before.
        EditorHost.Click("Login");
    }

    /// <summary>A small scene as a user lays it out: the world's settings and a field named Stage.</summary>
    static void LayOutScene()
    {
        // This creates WorldSettings only when no VketCloudSetting exists, so the lookup below
        // finds one.
        EventBridge.InvokeGenerateEssentialObjects();
        var setting = UnityEngine.Object.FindObjectOfType<VketCloudSetting>();
        // A world name that is already set is kept; only an empty one becomes World.
        if (string.IsNullOrEmpty(setting.worldname))
        {
            setting.worldname = "World";
        }
        var stage = new GameObject("Stage");
        // HEOField takes its file name from the object name, so this field is exported as
        // Field/Stage.heo.
        stage.AddComponent<HEOField>();
        // This is a plain child transform under Stage, 10 below the origin and scaled 50 by 40 on
        // X and Z; it carries no DespawnHeightSetting.
        var despawn = new GameObject("AreaColliderForDespawn");
        despawn.transform.SetParent(stage.transform);
        despawn.transform.position = new Vector3(0, -10, 0);
        despawn.transform.localScale = new Vector3(50, 1, 40);
        // Uses the first PNG found anywhere under Assets, or none if the folder does not exist;
        // with no PNG the Stage gets no material.
        string png = Directory.Exists("Assets") ? Directory.GetFiles("Assets", "*.png", SearchOption.AllDirectories).FirstOrDefault() : null;
        if (png != null)
        {
            var material = new Material { name = "Stage" };
            material.SetTexture("_MainTex", AssetDatabase.LoadAssetAtPath<Texture2D>(png));
            stage.AddComponent<Renderer>().sharedMaterials = new[] { material };
        }
    }

    /// <summary>
    /// Prints every root object of the active scene, starting at depth 1, which is two spaces of
    /// indent.
    /// </summary>
    static void PrintScene()
    {
        Console.WriteLine("Scene:");
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
        {
            PrintNode(root.transform, 1);
        }
    }

    static void PrintNode(Transform node, int depth)
    {
        // GetComponentsInChildren also returns descendants, so the filter keeps only this node's
        // own components and drops its Transform.
        var components = string.Join(", ", node.GetComponentsInChildren<Component>().Where(c => c.transform == node && !(c is Transform)).Select(c => c.GetType().Name));
        // The indent is two spaces per level, and the brackets appear only when the node has other
        // components.
        Console.WriteLine($"{new string(' ', depth * 2)}{node.name} pos {node.position} scale {node.localScale}{(components.Length > 0 ? " [" + components + "]" : "")}");
        for (int i = 0; i < node.childCount; i++)
        {
            PrintNode(node.GetChild(i), depth + 1);
        }
    }

    /// <summary>
    /// Prints nothing when the scene has no VketCloudSetting. A missing DespawnHeightSetting only
    /// makes despawnArea null.
    /// </summary>
    static void PrintSetting()
    {
        var setting = UnityEngine.Object.FindObjectOfType<VketCloudSetting>();
        var despawn = UnityEngine.Object.FindObjectOfType<DespawnHeightSetting>();
        if (setting == null)
        {
            return;
        }
        // Assets are shown as their project paths rather than as objects. The Select calls run
        // lazily while Json.NET serializes the object.
        var values = new
        {
            setting.worldname,
            setting.scripts,
            heoScripts = setting.BaseSetting.heoScripts.Select(AssetDatabase.GetAssetPath),
            setting.BaseSetting.version,
            setting.BaseSetting.debugmode,
            physics = setting.BaseSetting.physicEngine,
            voiceattenuation = setting.BaseSetting.voiceAttenuation,
            camera = setting.WorldCameraSetting.cameraSetting,
            setting.WorldCameraSetting.raycastmaxdistance,
            setting.AvatarFieldSetting.avatariconshow,
            dummyavatars = setting.AvatarFieldSetting.dummyavatars.Select(d => AssetDatabase.GetAssetPath(d.file)),
            avatars = setting.AvatarFieldSetting.avatars.Select(a => new
            {
                asset = AssetDatabase.GetAssetPath(a),
                a.id,
                vrm = AssetDatabase.GetAssetPath(a.vrm),
                thumbnail = AssetDatabase.GetAssetPath(a.thumbnail),
                motions = a.motions.Select(m => $"{m.motionName}: {AssetDatabase.GetAssetPath(m.hem)} ({m.actions.Count} actions)"),
                emotions = a.emotions.Select(e => AssetDatabase.GetAssetPath(e.hem)),
                objects = a.objectOnAvatars.Select(o => $"{o.name} {o.objecttype} {o.posInEditor} {AssetDatabase.GetAssetPath(o.heoOrHep)}"),
            }),
            myavatar = new { setting.myavatar.use, setting.myavatar.filter, motions = setting.myavatar.motions.Select(m => m.motionName) },
            setting.rendering,
            despawnArea = despawn ? new { position = despawn.transform.position.ToString(), areaSize = despawn.areaSize.ToString() } : null,
        };
        Console.WriteLine("Setting:");
        Console.WriteLine(JsonConvert.SerializeObject(values, Formatting.Indented));
    }

    /// <summary>
    /// Lists every file below the folder, sorted and relative to it, then dumps each JSON file in
    /// data/scene. That folder must exist, or Directory.GetFiles throws.
    /// </summary>
    static void PrintRelease(string folder)
    {
        Console.WriteLine("Files:");
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f))
        {
            Console.WriteLine("  " + Path.GetRelativePath(folder, file));
        }
        foreach (var json in Directory.GetFiles(Path.Combine(folder, "data", "scene"), "*.json"))
        {
            Console.WriteLine(Path.GetFileName(json) + ":");
            Console.WriteLine(File.ReadAllText(json));
        }
    }
}
