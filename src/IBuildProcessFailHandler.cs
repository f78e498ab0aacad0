/*
 * Declares one parameterless void method, OnBuildProcessFail, for implementers to supply.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IBuildProcessFailHandler
    {
        void OnBuildProcessFail();
    }
}
