using Windows.Storage;

namespace Utilities
{
    /// <summary>
    /// A copy or delete job that could not be done, as listed in BackgroundFileProcessor.Messages:
    /// the message shown, whether the job was a copy (else a delete), the file or folder, and the
    /// destination folder, or null.
    /// </summary>
    public class FileManagementProblem
    {
        public FileManagementProblem(string message, bool copy, IStorageItem item, StorageFolder destination)
        {
            Message = message;
            IsCopy = copy;
            Item = item;
            Destination = destination;
        }

        public string Message { get; }
        public bool IsCopy { get; }
        public IStorageItem Item { get; }
        public StorageFolder Destination { get; }
    }
}
