/*
 * Holds the file stream buffer sizes for writing and reading as static fields, each 80 KiB (81,920
 * bytes).
 */
namespace PELRILOR.Base
{
    public class StorageSettings
    {
        public StorageSettings() { }
        public static int FileStreamBufferSizeWrite = 80 * 1024;
        public static int FileStreamBufferSizeRead = 80 * 1024;
    }
}
