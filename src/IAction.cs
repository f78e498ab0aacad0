namespace ALVERIX.VketCloudSDK.Builder
{
    /// <summary>
    /// An action of a motion or emotion. Its classes come from whoever uses the SDK; the import finds
    /// them by their lower-cased type name.
    /// </summary>
    public interface IAction
    {
    }
}
