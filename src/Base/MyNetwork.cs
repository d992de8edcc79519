/*
 * Enumerations for the purpose of a file access, the target platform, file-loading errors, and a
 * three-state marker for nodes.
 */
namespace PELRILOR.Base
{
    public enum FileUsageContext
    {
        Saves,
        ConfigurationData,
        Content,
        DataBase,
        ApplicationOutput,
        ExtraContent,

    }
    public enum PlatformType
    {
            PC
        ,   XBOX
        ,   PS
        ,   NINTENDO
        ,   ANDROID
        ,   IOS
        ,   Android
    }

    public enum LoadFileError
    {
        /// <summary>
        /// None is zero, so a default LoadFileError means no error occurred.
        /// </summary>
        None,
        FileNotFound,
        ExceptionWhileOpeningZip,
        InvalidDlcConfiguration,
    }

    public enum NodeState
    {
        /// <summary>
        /// Untested is zero, so a freshly created node state starts untested.
        /// </summary>
        Untested,
        Open,
        Closed,
    }

}
