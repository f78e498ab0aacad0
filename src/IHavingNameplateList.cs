/*
 * Declares SetLatestInfo with an isUpload flag, the same signature that IItem declares.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IHavingNameplateList
    {
        void SetLatestInfo(bool isUpload);
    }
}
