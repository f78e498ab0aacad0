/*
 * Declares one parameterless void method, CollectShowFlags, for implementers to supply.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IHavingShowFlag
    {
        void CollectShowFlags();
    }
}
