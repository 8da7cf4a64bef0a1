/*
 * Queues file deletions and copies, and carries them out one at a time on a background worker
 * while exposing progress counts and problem messages for data binding. Callers add work through
 * Delete, Export, QueueCopy or DeleteFolderContents, and each queue entry pairs an item with a
 * destination folder, where a null destination means delete. Kickoff starts the worker, which
 * walks the shared queue, handles each entry, lowers Remain, then trims the handled prefix and
 * either restarts for entries added meanwhile or, after a pause, resets Total. A static cache maps
 * folder paths to folders, and deleting a folder drops it from that cache. When Dispatcher is set,
 * the worker's counter, queue and message updates run on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Core;

namespace Utilities
{
    public class BackgroundFileProcessor : INotifyPropertyChanged
    {
        protected static readonly MetroLog.ILogger Log = MetroLog.LogManagerFactory.DefaultLogManager.GetLogger<BackgroundFileProcessor>();

        /// <summary>
        /// Total counts the jobs shown to the user; discreet jobs still raise Remain but not Total,
        /// so Remain can exceed Total.
        /// </summary>
        int total = 0;
        int remain = 0;

        /// <summary>
        /// Each entry is (item, destination): a null destination marks a deletion, otherwise the
        /// file is copied into that folder. Folders only ever appear here for deletion.
        /// </summary>
        readonly List<(IStorageItem2, StorageFolder)> todo = new List<(IStorageItem2, StorageFolder)>();

        public ObservableCollection<FileManagementProblem> Messages { get; } = new ObservableCollection<FileManagementProblem>();

        public BackgroundFileProcessor()
        {
            // Adding or removing a message can change InfoAvailable, so bindings are told to
            // re-read it.
            Messages.CollectionChanged += (_, __) => Notify("InfoAvailable");
        }

        /// <summary>
        /// Stays true while any problem message is listed, even after Total has been reset to zero.
        /// </summary>
        public bool InfoAvailable => Total > 0 || Messages.Count > 0;

        public int Total
        {
            get => total;
            set
            {
                if (total != value)
                {
                    total = value;
                    Notify("Total");
                    Notify("InfoAvailable");
                }
            }
        }
        public int Remain
        {
            get => remain;
            set
            {
                if (remain != value)
                {
                    remain = value;
                    Notify("Remain");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void Notify(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Keys are full folder paths; the cache is shared by all instances and every access goes
        /// through cachelock.
        /// </summary>
        static readonly Dictionary<string, StorageFolder> cached_folders = new Dictionary<string, StorageFolder>();
        static readonly object cachelock = new object();
        public static void ClearOutFolderCache()
        {
            lock (cachelock)
            {
                cached_folders.Clear();
            }
        }

        public static StorageFolder TryGetCachedFolder(StorageFolder baseFolder, string dir)
        {
            StorageFolder f = null;
            // Built to match the Path key stored by TryAddCachedFolder, e.g. base C:\Data and dir
            // 2021 give C:\Data\2021; a null base yields a key starting with the backslash.
            string k = baseFolder?.Path + @"\" + dir;
            lock (cachelock)
            {
                try
                {
                    cached_folders.TryGetValue(k, out f);
                }
                catch
                {
                    f = null;
                }
            }
            return f;
        }
        public static void TryAddCachedFolder(StorageFolder f)
        {
            if (f is not null)
            {
                string k = f.Path;
                lock (cachelock)
                {
                    // Adding a path that is already cached replaces the stored folder instead of
                    // throwing on the duplicate key.
                    if (cached_folders.ContainsKey(k))
                    {
                        cached_folders[k] = f;
                    }
                    else
                    {
                        cached_folders.Add(k, f);
                    }
                }
            }
        }
        public static void TryDeleteCachedFolder(StorageFolder f)
        {
            if (f is not null)
            {
                string k = f.Path;
                lock (cachelock)
                {
                    if (cached_folders.ContainsKey(k))
                    {
                        cached_folders.Remove(k);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the file or folder overload by runtime type; any other item is ignored. Passing
        /// kickoff false lets a caller queue many items and start the worker once.
        /// </summary>
        public virtual async Task Delete(IStorageItem i, bool kickoff = true, bool no_ui = false, bool discreet = false)
        {
            if (i is StorageFile f)
            {
                Delete(f, discreet);
                if (kickoff) Kickoff();
            }
            else if (i is StorageFolder d)
            {
                // Awaited so that all of the folder's contents are queued before the folder
                // itself.
                await Delete(d, discreet);
                if (kickoff) Kickoff();
            }
        }
        /// <summary>
        /// Copies go to the mirror location computed by GetUSBBuddy; force first queues deletion of
        /// a same-named file there.
        /// </summary>
        public void Export(IStorageItem i, bool kickoff = true, bool force = false)
        {
            if (i is StorageFile f)
            {
                Export(f, force);
                if (kickoff) Kickoff();
            }
            else if (i is StorageFolder d)
            {
                // Recurses item by item with kickoff false, so only this outer call starts the
                // worker.
                Export(d);
                if (kickoff) Kickoff();
            }
        }

        void Delete(StorageFile f, bool discreet)
        {
            if (f is null) return;
            // The queue and its counts are shared with the worker, so they change under its lock.
            lock (todo)
            {
                // A file already queued for deletion is not queued twice; one queued for copying
                // is refused with a message, because deleting it would remove the source of that
                // pending copy.
                foreach (var i in todo)
                {
                    if (i.Item1.IsEqual(f))
                    {
                        if (i.Item2 is null)
                        {
                            Log.Info("error " + f.Name + " is already scheduled to be deleted");
                            return;
                        }
                        else
                        {
                            Log.Info("error " + f.Name + " is already scheduled to be copied to " + i.Item2.Name);
                            Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot delete {0}\nIt is scheduled for copying"), f.Name), false, f, null));
                            return;
                        }
                    }
                }
                todo.Add((f, null));
                if (!discreet)
                {
                    Total++;
                }
                Remain++;
            }
        }
        void Export(StorageFile f, bool force)
        {
            // dest is null when the path does not fit the expected layout, and QueueCopy then
            // reports a problem.
            var dest = GetUSBBuddy(f);
            QueueCopy(f, dest, force);
        }

        public void QueueCopy(StorageFile f, StorageFolder dest, bool force = false, bool discreet = false)
        {
            if (f is null)
            {
                Log.Info("Ignoring null copy to " + dest?.Name);
                return;
            }
            if (dest is null)
            {
                string m = string.Format(Aapp.Translate("Cannot copy {0}\nThe destination cannot be created"), f.Name);
                Log.Warn(m);
                Messages.Add(new FileManagementProblem(m, true, f, null));
                return;
            }
            // The existing destination file is queued for deletion ahead of the copy, so in queue
            // order it is removed before the copy runs; Delete ignores a null result.
            if (force)
            {
                var e = FileHandler.GetFile(dest, f.Name, true);
                Delete(e, discreet);
            }
            // Copies are not checked for duplicates, so the same file can be queued more than
            // once.
            lock (todo)
            {
                todo.Add((f, dest));
                if (!discreet)
                {
                    Total++;
                }
                Remain++;
            }
        }
        public async Task QueueCopy(StorageFolder d, StorageFolder dest, bool force = false)
        {
            if (dest is null)
            {
                string m = string.Format(Aapp.Translate("Cannot copy {0}\nThe destination cannot be created"), d.Name);
                Log.Warn(m);
                Messages.Add(new FileManagementProblem(m, true, d, null));
            }
            else
            {
                // Subfolders are created at the destination straight away (an existing one is
                // reused), while files are only queued.
                foreach (var i in await d.GetItemsAsync())
                {
                    if (i is StorageFile f)
                    {
                        QueueCopy(f, dest, force);
                    }
                    else if (i is StorageFolder dir)
                    {
                        var fresh = await dest.CreateFolderAsync(dir.Name, CreationCollisionOption.OpenIfExists);
                        await QueueCopy(dir, fresh, force);
                    }
                }
            }
        }
        /// <summary>
        /// Contents are queued first, recursively, so every folder sits after everything inside it
        /// and is empty by the time HandleDir runs, provided those deletions succeeded.
        /// </summary>
        async Task Delete(StorageFolder d, bool discreet)
        {
            foreach (var f in await d.GetItemsAsync())
            {
                await Delete(f, false, false, discreet);
            }
            lock (todo)
            {
                todo.Add((d, null));
                if (!discreet)
                {
                    Total++;
                }
                Remain++;
            }
        }
        /// <summary>
        /// Queues every child discreetly, leaving Total unchanged, and keeps the folder itself.
        /// </summary>
        public async Task DeleteFolderContents(StorageFolder d, bool kickoff = true)
        {
            foreach (var f in await d.GetItemsAsync())
            {
                await Delete(f, false, false, true);
            }
            if (kickoff) Kickoff();
        }
        void Export(StorageFolder d)
        {
            // The listing is waited on synchronously, so this call blocks until enumeration
            // finishes.
            foreach (var i in d.GetItemsAsync().AsTask().GetAwaiter().GetResult())
            {
                Export(i, false);
            }
        }

        /// <summary>
        /// When set, the worker applies Remain changes, queue trimming and messages through this
        /// dispatcher.
        /// </summary>
        public CoreDispatcher Dispatcher { get; set; }
        Task worker;
        public void Kickoff()
        {
            // Only one worker runs at a time; a call while it is busy does nothing, and new items
            // are picked up by the running loop or its continuation.
            // The check and the start are one step under the queue's lock, so a caller and the
            // worker's continuation never both start a worker.
            lock (todo)
            {
                if (worker is null || worker.IsCompleted)
                {
                    try
                    {
                        // The continuation uses the caller's synchronization context when there is
                        // one, so a Kickoff from the UI thread finishes its bookkeeping there.
                        var sch = SynchronizationContext.Current is not null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

                        worker = Task.Run(
                        async () =>
                    {
                        int i;
                        // Count is re-read on each pass, so entries appended while the worker runs
                        // are handled in the same pass.
                        for (i = 0; i < todo.Count; i++)
                        {
                            IStorageItem2 f;
                            StorageFolder dest;
                            // The index stays valid because entries are removed only after this
                            // loop ends.
                            lock (todo) (f, dest) = todo[i];
                            if (f is StorageFile sf)
                            {
                                await HandleFile(sf, dest);
                            }
                            else
                            {
                                // Entries that are not files are folders queued for deletion;
                                // their destination is not used.
                                await HandleDir(f as StorageFolder);
                            }
                            // Remain drops whether or not the item succeeded; failures are
                            // reported through Messages instead.
                            if (Dispatcher is not null)
                            {
                                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Remain--);
                            }
                            else
                            {
                                lock (todo) Remain--;
                            }
                        }
                        if (Dispatcher is not null)
                        {
                            // Removes exactly the i handled entries from the front. For example,
                            // with 3 handled and 2 appended after the loop, 2 remain and the
                            // continuation restarts the worker.
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => todo.RemoveRange(0, i));
                        }
                        else
                        {
                            lock (todo) todo.RemoveRange(0, i);
                        }
                    }).ContinueWith(
                    async _ =>
                    {
                        if (todo.Count > 0)
                        {
                            // This continuation is still the running worker, so it steps aside first.
                            worker = null;
                            Kickoff();
                        }
                        else
                        {
                            // Total is cleared only after a short pause once the queue is empty, so
                            // the screen can show the finished count briefly before InfoAvailable may
                            // turn false; jobs queued during the pause keep it.
                            await Task.Delay(1500);
                            lock (todo) if (Remain == 0) Total = 0;
                        }
                    }, sch);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("Something went poorly in file handler", ex);
                    }
                }
            }
        }
        /// <summary>
        /// The cache entry goes first so later lookups cannot return the deleted folder; any
        /// failure is reported as the folder not being empty.
        /// </summary>
        async Task HandleDir(StorageFolder d)
        {
            try
            {
                TryDeleteCachedFolder(d);
                await d.DeleteAsync();
            }
            catch (Exception ex)
            {
                if (Dispatcher is not null)
                {
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate("Cannot delete folder {0}\nIt is not empty"), d.Name), false, d, null)));
                }
                Log.Info("error deleting dir " + d?.Path, ex);
            }
        }
        /// <summary>
        /// Uses the last four path segments. For …\Data Files\Site\2021\a.txt, pref is Data Files,
        /// and the result is the root's Data Files\Site\2021 folder. Any failure while parsing or
        /// resolving returns null.
        /// </summary>
        StorageFolder GetUSBBuddy(StorageFile f)
        {
            try
            {
                var p = f.Path;
                int f_end = p.LastIndexOf('\\');
                int yr_end = p.LastIndexOf('\\', f_end - 1);
                int d_end = p.LastIndexOf('\\', yr_end - 1);
                int pref_end = p.LastIndexOf('\\', d_end - 1);

                var root = FileHandler.GetUSBRoot();
                var pref = p.Substring(pref_end + 1, d_end - pref_end - 1);
                // Only these two prefixes map to a subfolder of the root; any other prefix gives
                // null.
                if (pref == "Miz21")
                {
                    root = FileHandler.GetFolder(root, "Pictures");
                }
                else if (pref == "Data Files")
                {
                    root = FileHandler.GetFolder(root, "Data Files");
                }
                else
                {
                    root = null;
                }
                if (root is null)
                {
                    return null;
                }
                return FileHandler.GetFolder(FileHandler.GetFolder(root, p.Substring(d_end + 1, yr_end - d_end - 1)), p.Substring(yr_end + 1, f_end - yr_end - 1));
            }
            catch
            {
                return null;
            }
        }
        async Task<bool> HandleFile(StorageFile f, StorageFolder dest)
        {
            try
            {
                if (dest is null)
                {
                    await f.DeleteAsync();
                    return true;
                }
                // If a file with that name is already there, nothing is copied, and the result is
                // true only when both sizes match.
                var existing = await dest.TryGetItemAsync(f.Name);
                if (existing is StorageFile existingFile)
                {
                    var task1 = f.GetBasicPropertiesAsync().AsTask();
                    var task2 = existingFile.GetBasicPropertiesAsync().AsTask();
                    await Task.WhenAll(task1, task2);
                    return task1.Result.Size == task2.Result.Size;
                }
                else
                {
                    var copylen = await FileHandler.GetFileSize(f);
                    // The destination counts as USB when its path starts with the configured USB
                    // root.
                    bool USB = !string.IsNullOrEmpty(SystemOptions.UsbRoot) && dest.Path.StartsWith(SystemOptions.UsbRoot);
                    // Requires twice the file size to be free; for example, a 10 MB file needs 20
                    // MB.
                    if (!FileHandler.CheckDiskSpace(dest, USB, copylen * 2))
                    {
                        string m = string.Format(Aapp.Translate("There is not enough space left on the {0} device."), USB ? Aapp.Translate("USB") : Aapp.Translate("MIZ-21C"));
                        Log.Warn(m);
                        if (Dispatcher is not null)
                        {
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Messages.Add(new FileManagementProblem(m, true, f, dest))).AsTask();
                        }
                        return false;
                    }

                    // If a file has appeared since the check, FailIfExists makes the copy throw,
                    // and the catch below reports it.
                    await f.CopyAsync(dest, f.Name, NameCollisionOption.FailIfExists);
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (Dispatcher is not null)
                {
                    // Uses the delete wording when dest is null and the copy wording otherwise.
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Messages.Add(new FileManagementProblem(string.Format(Aapp.Translate(dest is null ? "Cannot delete {0}:\n{1}" : "Cannot copy {0}:\n{1}"), f.Name, ex.Message), dest is not null, f, dest))).AsTask();
                }

                Log.Info(f.Path, ex);
            }
            return false;
        }
    }
}
