/*
 * Gives each test a fresh temporary root with an Assets folder, plus a copy of the sample release
 * shipped beside the test binaries when withRelease is true, and makes that root the current
 * directory. The constructor also creates an empty scene, closes leftover windows and sets dialogs
 * to answer yes. Dispose returns to the start folder before deleting the root.
 */
using System;
using System.IO;
using ALVERIX.VketCloudSDK.Pipeline;
using UnityEditor;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldSdk.Tests
{
    /// <summary>A fresh project folder (the current directory, as in the editor) with an empty scene.</summary>
    public sealed class TestProject : IDisposable
    {
        private static readonly string _startFolder = AppContext.BaseDirectory;

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "worldsdk-" + Guid.NewGuid().ToString("N"));

        public TestProject(bool withRelease = true)
        {
            Directory.CreateDirectory(Path.Combine(Root, "Assets"));
            if (withRelease)
            {
                ExportProcessSystem.CopyDirectory(Path.Combine(_startFolder, "data", "Release"), Path.Combine(Root, "Release"), true);
            }
            Directory.SetCurrentDirectory(Root);
            SceneManager.CreateScene("Test");
            foreach (var window in EditorHost.OpenWindows)
            {
                window.Close();
            }
            EditorHost.AnswerDialogs(true);
        }

        public string At(string relative) => Path.Combine(Root, relative);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_startFolder);
            Directory.Delete(Root, true);
        }
    }
}
