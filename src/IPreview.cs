/*
 * Declares two parameterless methods, OnBuildingHidePreviewObject and OnBuildShowPreviewObject,
 * for implementers.
 */
namespace ALVERIX.VketCloudSDK.Components
{
    public interface IPreview
    {
        void OnBuildingHidePreviewObject();

        void OnBuildShowPreviewObject();
    }
}
