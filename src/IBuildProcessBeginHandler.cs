/*
 * Declares one parameterless void method, OnBuildProcessBegin, for implementers to supply.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IBuildProcessBeginHandler
    {
        void OnBuildProcessBegin();
    }
}
