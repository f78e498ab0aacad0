/*
 * Declares a parameterless SetLatestInfo, unlike the IItem version, which takes an isUpload flag.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface ISpawn
    {
        void SetLatestInfo();
    }
}
