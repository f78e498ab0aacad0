/*
 * Declares one parameterless void method, OnBuildProcessInit, for implementers to supply.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IBuildProcessInitHandler
    {
        void OnBuildProcessInit();
    }
}
