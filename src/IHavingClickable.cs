/*
 * Declares CollectClickables, which takes the same isUpload flag as the other export hooks.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IHavingClickable
    {
        void CollectClickables(bool isUpload);
    }
}
