using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Utilities;
using Windows.Storage;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Utilities.Tests
{
    /// <summary>
    /// The temporary STORAGE_ROOT that every test works in, set before FileHandler is first touched.
    /// </summary>
    static class Storage
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "utilities-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("STORAGE_ROOT", Root);
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Directory.Delete(Root, true);
        }

        /// <summary>The real path of a file or folder under Root.</summary>
        public static string Real(string relative) => Path.Combine(Root, relative);

        /// <summary>Writes a file under Root, making its folders, and gives its full path.</summary>
        public static string Write(string relative, string text)
        {
            string path = Real(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Attaches or removes the drive folder USB1, as a user plugs the drive in or out.</summary>
        public static string Drive(bool attached)
        {
            string path = Path.Combine(Root, "RemovableDevices", "USB1");
            if (attached)
                Directory.CreateDirectory(path);
            else if (Directory.Exists(path))
                Directory.Delete(path, true);
            BackgroundFileProcessor.ClearOutFolderCache();
            return path;
        }

        public static StorageFolder Folder(StorageFolder folder, params string[] names)
        {
            foreach (var name in names)
                folder = FileHandler.GetFolder(folder, name);
            return folder;
        }

        /// <summary>Waits a few seconds at most for the condition, and checks it.</summary>
        public static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Waits until the background worker has run every queued job and, after its pause, has
        /// cleared Total, so that it is idle when the next test queues jobs.
        /// </summary>
        public static Task Done() => Until(() => FileHandler.Processor.Remain == 0 && FileHandler.Processor.Total == 0);
    }
}
