// Stand-in for the Windows Runtime's Windows.Storage over System.IO. The folder named by the
// environment variable STORAGE_ROOT (else StorageRoot in the user's local application data folder)
// holds Documents, Pictures, RemovableDevices (each subfolder of it is one attached drive) and
// LocalCache, each created when missing. Path gives an item's path in Windows form, with '\'
// between its parts; the item keeps the real path to reach the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.FileProperties;

namespace Windows.Storage
{
    public enum StorageItemTypes { None, File, Folder }
    /// <summary>
    /// The real enum also has GenerateUniqueName, ReplaceExisting and FailIfExists; this stub has
    /// only OpenIfExists.
    /// </summary>
    public enum CreationCollisionOption { OpenIfExists }
    /// <summary>
    /// Unlike the real enum, this one lacks GenerateUniqueName.
    /// </summary>
    public enum NameCollisionOption { ReplaceExisting, FailIfExists }

    [Flags]
    public enum FileAttributes { Hidden = 2, System = 4 }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        bool IsOfType(StorageItemTypes type);
    }

    public interface IStorageItem2 : IStorageItem
    {
        bool IsEqual(IStorageItem item);
    }

    public static class KnownFolders
    {
        public static StorageFolder DocumentsLibrary => Root("Documents");
        public static StorageFolder PicturesLibrary => Root("Pictures");
        public static StorageFolder RemovableDevices => Root("RemovableDevices");

        internal static StorageFolder Root(string name)
        {
            string root = Environment.GetEnvironmentVariable("STORAGE_ROOT");
            if (string.IsNullOrEmpty(root))
                root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StorageRoot");
            return new StorageFolder(Directory.CreateDirectory(System.IO.Path.Combine(root, name)).FullName);
        }
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();
        public StorageFolder LocalCacheFolder => KnownFolders.Root("LocalCache");
    }

    /// <summary>
    /// Unlike Windows, whose StorageFolder.DeleteAsync removes a folder with all its contents, this
    /// stub's DeleteAsync refuses a folder that is not empty.
    /// </summary>
    public class StorageFolder : IStorageItem2
    {
        internal readonly string real;

        internal StorageFolder(string real)
        {
            this.real = real;
        }

        public string Name => System.IO.Path.GetFileName(real);
        public string Path => real.Replace('/', '\\');
        public FileAttributes Attributes => (FileAttributes)(File.GetAttributes(real) & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System));
        public StorageItemContentProperties Properties => new StorageItemContentProperties(real);

        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.Folder;
        public bool IsEqual(IStorageItem item) => item?.Path == Path;
        internal string Child(string name) => System.IO.Path.Combine(real, name);

        public AsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options) =>
            Async.Run(() => new StorageFolder(Directory.CreateDirectory(Child(desiredName)).FullName));

        public AsyncOperation<StorageFolder> GetParentAsync() =>
            Async.Run(() => Directory.GetParent(real) is DirectoryInfo parent ? new StorageFolder(parent.FullName) : null);

        public AsyncOperation<IReadOnlyList<StorageFolder>> GetFoldersAsync() =>
            Async.Run<IReadOnlyList<StorageFolder>>(() => Sorted(Directory.GetDirectories(real)).Select(d => new StorageFolder(d)).ToList());

        /// <summary>The subfolders, then the files, each in name order.</summary>
        public AsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync() =>
            Async.Run<IReadOnlyList<IStorageItem>>(() => Sorted(Directory.GetDirectories(real)).Select(d => (IStorageItem)new StorageFolder(d))
                .Concat(Sorted(Directory.GetFiles(real)).Select(f => new StorageFile(f))).ToList());

        public AsyncOperation<StorageFile> GetFileAsync(string name) =>
            Async.Run(() => File.Exists(Child(name)) ? new StorageFile(Child(name)) : throw new FileNotFoundException("No such file", Child(name)));

        public AsyncOperation<IStorageItem> TryGetItemAsync(string name) =>
            Async.Run(() => Directory.Exists(Child(name)) ? new StorageFolder(Child(name)) : File.Exists(Child(name)) ? (IStorageItem)new StorageFile(Child(name)) : null);

        /// <summary>Deletes the folder only when it is empty, and throws otherwise.</summary>
        public AsyncAction DeleteAsync() => Async.Run(() => Directory.Delete(real));

        static IEnumerable<string> Sorted(string[] paths) => paths.OrderBy(p => p, StringComparer.Ordinal);
    }

    public class StorageFile : IStorageItem2
    {
        string real;

        internal StorageFile(string real)
        {
            this.real = real;
        }

        public string Name => System.IO.Path.GetFileName(real);
        public string Path => real.Replace('/', '\\');

        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.File;
        public bool IsEqual(IStorageItem item) => item?.Path == Path;

        public Task<Stream> OpenStreamForReadAsync() => Task.Run<Stream>(() => File.OpenRead(real));

        public AsyncAction RenameAsync(string desiredName, NameCollisionOption option) => Async.Run(() =>
        {
            string to = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(real), desiredName);
            File.Move(real, to, option == NameCollisionOption.ReplaceExisting);
            real = to;
        });

        public AsyncAction DeleteAsync() => Async.Run(() =>
        {
            if (!File.Exists(real))
                throw new FileNotFoundException("No such file", real);
            File.Delete(real);
        });

        public AsyncOperation<BasicProperties> GetBasicPropertiesAsync() => Async.Run(() => new BasicProperties((ulong)new FileInfo(real).Length));

        public AsyncOperation<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option) => Async.Run(() =>
        {
            string to = destinationFolder.Child(desiredNewName);
            File.Copy(real, to, option == NameCollisionOption.ReplaceExisting);
            return new StorageFile(to);
        });
    }
}

namespace Windows.Storage.FileProperties
{
    /// <summary>
    /// Only Size is given here; the real class also has DateModified and ItemDate.
    /// </summary>
    public class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; }
    }

    public class StorageItemContentProperties
    {
        readonly string real;

        internal StorageItemContentProperties(string real)
        {
            this.real = real;
        }

        /// <summary>Knows "System.FreeSpace": the free bytes of the folder's volume, as a boxed ulong.</summary>
        public AsyncOperation<IDictionary<string, object>> RetrievePropertiesAsync(IEnumerable<string> propertiesToRetrieve) =>
            Async.Run<IDictionary<string, object>>(() => propertiesToRetrieve.Where(p => p == "System.FreeSpace")
                .ToDictionary(p => p, p => (object)(ulong)new DriveInfo(real).AvailableFreeSpace));
    }
}
