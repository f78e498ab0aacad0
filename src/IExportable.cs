/*
 * Declares SetFilePath, which HEOField implements to fill its field's file name.
 */
namespace ALVERIX.VketCloudSDK.Builder.Components
{
    public interface IExportable
    {
        void SetFilePath(bool isUpload);
    }
}
