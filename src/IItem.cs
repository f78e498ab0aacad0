/*
 * Declares a read-only Priority and SetLatestInfo; HEOField implements both of them.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IItem
    {
        int Priority { get; }

        void SetLatestInfo(bool isUpload);
    }
}
