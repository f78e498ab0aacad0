/*
 * Declares SetLatestJsonableValue, which takes the same isUpload flag as the export hooks.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IJsonable
    {
        void SetLatestJsonableValue(bool isUpload);
    }
}
