/*
 * Lists export targets and the error kinds of the world import process.
 */
namespace ALVERIX.VketCloudSDK.Pipeline {
    public enum ExportType {
        Release,
        Upload,
        Activity,
    }

    public enum ImportProcessSystemErrorType {
        WorldJsonNotFound,
        FileCopyError,
        WorldJsonSerializeError,
        ImporttingError,
    }

}
