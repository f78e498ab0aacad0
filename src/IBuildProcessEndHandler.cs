/*
 * Declares one parameterless void method, OnBuildProcessEnd, for implementers to supply.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IBuildProcessEndHandler
    {
        void OnBuildProcessEnd();
    }
}
