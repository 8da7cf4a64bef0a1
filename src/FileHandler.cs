/*
 * Wraps Windows Storage file and folder operations in static helpers. Most of them block: they run
 * the asynchronous call through Task.Run and wait for it under a cancellation token that fires
 * after TimeoutSeconds. The static constructor sets up the logger, the default timeouts and two
 * library folders that DocumentsLibrary and PicturesLibrary later hand out. Folder lookups ask
 * BackgroundFileProcessor's cached-folder calls first, and DeleteItem removes a folder from that
 * cache before deleting it. Failures caught inside try blocks become null, false or zero results
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Utilities
{
    public class FileHandler
    {
        protected static readonly MetroLog.ILogger Log;

        /// <summary>
        /// Runs once before first use of the class. The logger is created first, in its own try, so
        /// that the second block can log its failure even when creating the logger failed and Log
        /// is null.
        /// </summary>
        static FileHandler()
        {
            try
            {
                Log = MetroLog.LogManagerFactory.DefaultLogManager.GetLogger<FileHandler>();

            }
            catch
            {
                Log = null;
            }
            // If any step here throws, the steps after it are skipped and those fields and
            // properties keep their default values.
            try
            {
                Processor = new BackgroundFileProcessor();
                UseRemovableStorage = false;
                TimeoutSeconds = 5;
                DataFileTimeoutSeconds = 30;
                documents_folder = GetFixedDocumentsFolder();
                pictures_folder = GetFixedPicturesFolder();
            }
            catch (Exception ex)
            {
                Log?.Debug("Error initializing FileHandler",ex);

            }
        }
        private static readonly StorageFolder documents_folder;
        /// <summary>
        /// Gets the Documents library folder by opening or creating the "Applications" child and
        /// returning that child's parent. The child therefore exists afterwards. Each asynchronous
        /// step is waited on synchronously, because this runs from the static constructor.
        /// </summary>
        private static StorageFolder GetFixedDocumentsFolder()
        {
            try
            {
                return KnownFolders.DocumentsLibrary.CreateFolderAsync("Applications", CreationCollisionOption.OpenIfExists).AsTask().GetAwaiter().GetResult().GetParentAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Debug("No Documents access",ex);
                return null;
            }
        }
        private static readonly StorageFolder pictures_folder;
        /// <summary>
        /// Same approach as GetFixedDocumentsFolder, using the "Miz21" child of the Pictures
        /// library. Returns null when the library can't be reached.
        /// </summary>
        private static StorageFolder GetFixedPicturesFolder()
        {
            try
            {
                return KnownFolders.PicturesLibrary.CreateFolderAsync("Miz21", CreationCollisionOption.OpenIfExists).AsTask().GetAwaiter().GetResult().GetParentAsync().AsTask().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Debug("No Pictures access", ex);
                return null;
            }
        }
 
        /// <summary>
        /// Returns the folder resolved once by the static constructor, or null if resolving it
        /// failed.
        /// </summary>
        public static StorageFolder DocumentsLibrary()
        {
            return documents_folder;
        }
        public static StorageFolder PicturesLibrary()
        {
            return pictures_folder;
        }

        public static bool UseRemovableStorage { get; set; }
        /// <summary>
        /// Seconds after which each blocking call in this class cancels its token.
        /// </summary>
        public static uint TimeoutSeconds { get; set; }
        public static uint DataFileTimeoutSeconds { get; set; }
        public static BackgroundFileProcessor Processor { get; protected set; }


        /// <summary>
        /// Picks the first removable device that is not marked both Hidden and System, and opens or
        /// creates "MIZ-21C" on it, with a timeout. Only that first eligible device is tried. If
        /// the folder call fails or times out, the method returns null without looking at later
        /// devices.
        /// </summary>
        public async static Task<StorageFolder> GetUSBRootAsync()
        {
            var folder = KnownFolders.RemovableDevices;
            if (folder != null)
            {
                var d = await folder.GetFoldersAsync();
                if (d.Count == 0)
                {
                    Log.Trace("no devices found");
                    return null;
                }
                foreach (StorageFolder usb in d)
                {
                    // A device is skipped only when both flags are set; a device that is only
                    // hidden or only system is still used.
                    if (!(usb.Attributes.HasFlag(Windows.Storage.FileAttributes.Hidden) && usb.Attributes.HasFlag(Windows.Storage.FileAttributes.System)))
                    {
                        try
                        {
                            using var cts = new CancellationTokenSource();
                            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));

                            var f = await usb.CreateFolderAsync("MIZ-21C", CreationCollisionOption.OpenIfExists).AsTask(cts.Token);
                            return f;
                        }
                        catch (Exception e)
                        {
                            Log.Info("usb root", e);
                            return null;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Blocking counterpart of GetUSBRootAsync. It picks the device the same way but goes
        /// through GetFolder, so the cache and GetFolder's timeout apply.
        /// </summary>
        public static StorageFolder GetUSBRoot()
        {
            var folder = KnownFolders.RemovableDevices;
            if (folder != null)
            {
                var d = folder.GetFoldersAsync().AsTask().GetAwaiter().GetResult();
                if (d.Count == 0)
                {
                    Log.Trace("no devices found");
                    return null;
                }
                foreach (StorageFolder usb in d)
                {
                    if (!(usb.Attributes.HasFlag(Windows.Storage.FileAttributes.Hidden) && usb.Attributes.HasFlag(Windows.Storage.FileAttributes.System)))
                    {
                        return GetFolder(usb, "MIZ-21C");
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Asynchronous form of GetFolder. It checks the cache first, then opens or creates the
        /// folder and adds it to the cache. Unlike GetFolder it sets no timeout, and it logs
        /// failures before returning null.
        /// </summary>
        public async static Task<StorageFolder> GetFolderAsync(StorageFolder baseFolder, string folder)
        {
            StorageFolder f;
            if (baseFolder != null)
            {
                f = BackgroundFileProcessor.TryGetCachedFolder(baseFolder, folder);
                if (f == null)
                {
                    try
                    {
                        f = await baseFolder.CreateFolderAsync(folder, CreationCollisionOption.OpenIfExists);
                        BackgroundFileProcessor.TryAddCachedFolder(f);
                    }
                    catch (Exception exception)
                    {
                        Log.Info("failed to create folder " + folder, exception);
                        f = null;
                    }
                }
            }
            else
                f = null;
            return f;
        }
        /// <summary>
        /// Reads Assets/langstrings.txt from the installed package. Each line is split on '|';
        /// column 0 is the key and column (int)lang + 1 is the value. Both have the two characters
        /// \n turned into a newline. For example, the line "ok|OK|Okay" with lang equal to 1 adds
        /// "ok" -&gt; "Okay".
        /// </summary>
        public static void LoadLangStrings(Language lang, Dictionary<string, string> lang_strings)
        {

            var folder = GetFolder(Package.Current.InstalledLocation, "Assets");
            var infoFile = GetFile(folder, "langstrings.txt");
            if (infoFile != null)
            {
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                try
                {
                    using var stream = Task.Run(() => infoFile.OpenStreamForReadAsync(), cts.Token).GetAwaiter().GetResult();
                    using StreamReader sr = new StreamReader(stream);
                    while (!sr.EndOfStream)
                    {
                        String[] s = sr.ReadLine().Split('|');
                        // A repeated key makes Add throw, and so does a line with too few columns.
                        // The catch below then ends reading, so entries added before that line
                        // stay in the dictionary.
                        lang_strings.Add(s[0].Replace("\\n", "\n"), s[(int)lang + 1].Replace("\\n", "\n"));
                    }
                }
                catch (Exception e)
                {
                    Log.Info("error reading lang_strings", e);
                }
            }
        }
        public static void ClearLocalCache()
        {
            SystemOptions.CheckRestored("clc");
            // Passing true empties the cache folder but keeps the folder itself.
            DeleteItem(ApplicationData.Current.LocalCacheFolder, true);
        }
        public static void ClearLocalPictures()
        {
            // GetFolder opens the folder or creates it if missing, so this call always leaves an
            // empty "Miz21" folder when the library is reachable.
            DeleteItem(GetFolder(PicturesLibrary(), "Miz21"), true);
        }
        public static void ClearLocalDFiles()
        {
            DeleteItem(GetFolder(DocumentsLibrary(), "Data Files"), true);
        }
        public static void ClearLocalTechniques()
        {
            DeleteItem(GetFolder(DocumentsLibrary(), "Applications"), true);
        }
        /// <summary>
        /// Renames the file and replaces any existing item with the new name. Nothing happens when
        /// the file is null or the name is null or empty. Failures and timeouts are logged, not
        /// thrown.
        /// </summary>
        public static void RenameItem(StorageFile f, string newname)
        {
            if ((f != null) && !string.IsNullOrEmpty(newname))
            {
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                try
                {
                    Task.Run(() => f.RenameAsync(newname, NameCollisionOption.ReplaceExisting).AsTask(cts.Token), cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.Info("error renaming to " + newname, e);
                }
            }
        }
        /// <summary>
        /// Deletes a file, or a folder's contents and then the folder. It returns true only if
        /// every deletion succeeded. A null item, or one that is neither a file nor a folder,
        /// counts as success. When just__kids_if_folder is true, only the folder's contents are
        /// removed.
        /// </summary>
        public static bool DeleteItem(IStorageItem item, bool just__kids_if_folder = false)
        {
            bool b = true;
            if (item == null) return true;
            if (item.IsOfType(StorageItemTypes.Folder))
            {
                var folder = item as StorageFolder;
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                try
                {
                    var d = Task.Run(() => folder.GetItemsAsync().AsTask(cts.Token), cts.Token);
                    bool b1 = true;
                    foreach (var child in d.GetAwaiter().GetResult())
                    {
                        // Children are deleted with the default flag, so subfolders are removed
                        // whole. The results are combined with AND: if one child fails out of
                        // three, b1 ends false.
                        b1 &= DeleteItem(child);
                    }
                    b = b1;
                    // The folder itself is deleted only when every child was removed. A folder
                    // that still has children is left in place.
                    if (b1 && !just__kids_if_folder)
                    {
                        using var cts2 = new CancellationTokenSource();
                        cts2.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                        try
                        {
                            // The cache entry is dropped before the folder is deleted, so a later
                            // GetFolder won't return the deleted folder from the cache.
                            BackgroundFileProcessor.TryDeleteCachedFolder(folder);
                            Task.Run(() => folder.DeleteAsync().AsTask(cts2.Token), cts2.Token).GetAwaiter().GetResult();
                        }
                        catch (Exception e)
                        {
                            Log.Info("error deleting folder", e);
                            b = false;
                        }
                    }
                }
                catch
                {
                    b = false;
                }
            }
            else if (item.IsOfType(StorageItemTypes.File))
            {
                var file = item as StorageFile;
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                try
                {
                    Task.Run(() => file.DeleteAsync().AsTask(cts.Token), cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.Info("error deleting file", e);
                    b = false;
                }
            }
            return b;
        }
        public static async Task<ulong> GetFileSize(StorageFile f)
        {
            return (f != null) ? (await f.GetBasicPropertiesAsync()).Size : 0;
        }
        public static async Task<ulong> GetFreeSpace(StorageFolder f)
        {
            // Asks for the "System.FreeSpace" property and unboxes it as ulong. A null folder
            // gives 0.
            return (f != null) ? (ulong)(await f.Properties.RetrievePropertiesAsync(new List<string> { "System.FreeSpace" }))["System.FreeSpace"] : 0;
        }
        /// <summary>
        /// Returns false when the free-space query fails or times out. Otherwise it compares the
        /// free space with the bytes needed.
        /// </summary>
        public static bool CheckDiskSpace(StorageFolder f, bool to_usb, ulong sz_to_write)
        {
            ulong free = 0;
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
            try
            {
                // WaitAsync ends the wait when the token fires, even if GetFreeSpace doesn't watch
                // the token itself.
                free = Task.Run(() => GetFreeSpace(f),cts.Token).WaitAsync(cts.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Log.Info("check disk space issue for " + ((f != null) ? f.Path : "null"), e);
                return false;
            }
            // Writes to USB need only the requested size. Other writes also need 1,000,000,000
            // extra bytes free. For example, writing 500,000,000 bytes needs 500,000,000 free on
            // USB but 1,500,000,000 elsewhere.
            return free >= ((to_usb) ? sz_to_write : sz_to_write + 1000000000);
        }
        /// <summary>
        /// Returns the cached folder if BackgroundFileProcessor has one. Otherwise it opens or
        /// creates the folder under baseFolder within the timeout and caches it. Any failure gives
        /// null without logging.
        /// </summary>
        public static StorageFolder GetFolder(StorageFolder baseFolder, string folder)
        {
            StorageFolder f = null;
            if (baseFolder != null)
            {
                f = BackgroundFileProcessor.TryGetCachedFolder(baseFolder, folder);
                if (f == null)
                {
                    using var cts = new CancellationTokenSource();
                    cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                    try
                    {
                        f = Task.Run(() => baseFolder.CreateFolderAsync(folder, CreationCollisionOption.OpenIfExists).AsTask(cts.Token), cts.Token).GetAwaiter().GetResult();
                        BackgroundFileProcessor.TryAddCachedFolder(f);
                    }
                    catch
                    {
                        f = null;
                    }
                }
            }
            return f;
        }
        /// <summary>
        /// Returns null when baseFolder is null, or when the lookup throws for any reason, such as
        /// a missing file. Nothing is created.
        /// </summary>
        public static async Task<StorageFile> GetFileAsync(StorageFolder baseFolder, string name)
        {
            if (baseFolder != null)
                try
                {
                    return await baseFolder.GetFileAsync(name);
                }
                catch (Exception)
                {
                    return null;
                }

            else return null;
        }
        /// <summary>
        /// Blocking file lookup with the timeout. A missing file, a null folder, an error or a
        /// timeout all give null.
        /// </summary>
        public static StorageFile GetFile(StorageFolder baseFolder, string name, bool failure_expected = false)
        {
            if (baseFolder != null)
            {
                using var cts = new CancellationTokenSource();
                cts.CancelAfter(TimeSpan.FromSeconds(TimeoutSeconds));
                try
                {
                    return Task.Run(() => baseFolder.GetFileAsync(name).AsTask(cts.Token), cts.Token).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                }
            }
            return null;
        }


    }
}
