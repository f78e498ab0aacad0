using ALVERIX.VketCloudSDK.Core;
using UnityEditor;
using UnityEngine;

namespace ALVERIX.VketCloudSDK.Pipeline
{
    /// <summary>
    /// Sign-in: opens the sign-in page in the browser and a window where the user pastes the code
    /// that the page shows. The refresh token that the code gives is kept for the upload.
    /// </summary>
    public class LoginManager : EditorWindow
    {
        private string _code = "";

        public static void ShowLoginBrowser()
        {
            AssetUploader.ShowLoginPage();
            EditorWindow.GetWindow<LoginManager>();
        }

        public void OnGUI()
        {
            _code = GUILayout.TextField(_code);
            if (GUILayout.Button("Login"))
            {
                Login(_code);
            }
        }

        private async void Login(string code)
        {
            var result = await AssetUploader.GetRefreshTokenAsync(AssetUploader.VketCloudBaseUrl, AssetUploader.VketAccountClientId, AssetUploader.VketAccountRedirect, code);
            if (result == null)
            {
                EditorUtility.DisplayDialog("Error", TranslationDatabase.GetTranslation("LoginFailException_Message"), "OK");
                return;
            }
            EditorPrefs.SetString("VketCloudSDKUserToken", result.RefreshToken);
            Debug.Log("Logged in.");
            this.Close();
        }
    }
}
