/*
 * Shows a window with one button per JSON file and passes the clicked file's name to a callback,
 * then closes.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    public class JsonFileSelecter : EditorWindow
    {
        public event Action<string> OnSelect;
        
        string[] _files;

        public void SetFiles(string[] files)
        {
            this._files = files;
            
        }

        public void OnGUI()
        {
            
            // Until SetFiles has run, the window draws nothing.
            if (_files == null)
            {
                return;
            }
            
            foreach (var file in _files)
            {
                var buttonName = Path.GetFileName(file);
                if (GUILayout.Button(buttonName))
                {
                    // Passes only the file name, not the full path that was listed.
                    OnSelect?.Invoke(buttonName);
                    this.Close();
                }
            }

        }

        public static void Init(string[] files, Action<string> onSelect)
        {
            // GetWindow reuses an open selector, so the handler replaces any earlier one: a pick
            // runs only the latest callback.
            JsonFileSelecter window = EditorWindow.GetWindow<JsonFileSelecter>();
            window.SetFiles(files);
            window.OnSelect = onSelect;
        }
    }
}
