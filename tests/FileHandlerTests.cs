/*
 * Tests FileHandler's direct helpers, which act at once rather than through the queue. These cover
 * making or opening folders and finding files under the libraries, finding the MIZ-21C folder on
 * the first removable drive, loading translated strings, clearing the local folders and cache,
 * renaming, deleting, and the disk-space checks. Each test writes its files with Storage.Write and
 * checks the disk through Storage.Real. Two checks depend on the machine: the immutable-file case
 * runs only where chattr succeeds, and the space test allows a margin because free space can
 * change while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Utilities.Tests
{
    public class FileHandlerTests
    {
        /// <summary>The program that uses the library sets backup_restored once a backup is restored.</summary>
        class RestoredOptions : SystemOptions
        {
            public static void Restore() => backup_restored = true;
        }

        [Fact]
        public async Task FoldersAreMadeOrOpenedAndFilesFoundUnderTheLibraries()
        {
            // GetFolder creates Made when it does not exist, as the next check shows.
            var made = FileHandler.GetFolder(FileHandler.DocumentsLibrary(), "Made");
            Assert.True(Directory.Exists(Storage.Real("Documents/Made")));
            Storage.Write("Pictures/Opened/p.jpg", "p");
            var opened = await FileHandler.GetFolderAsync(FileHandler.PicturesLibrary(), "Opened");

            Assert.Equal("p.jpg", FileHandler.GetFile(opened, "p.jpg").Name);
            Assert.Equal("p.jpg", (await FileHandler.GetFileAsync(opened, "p.jpg")).Name);
            // A file that is not there gives null from both GetFile and GetFileAsync rather than
            // an exception.
            Assert.Null(FileHandler.GetFile(made, "p.jpg"));
            Assert.Null(await FileHandler.GetFileAsync(made, "p.jpg"));
        }

        [Fact]
        public async Task TheUsbRootIsTheMiz21cFolderOnTheFirstDrive()
        {
            // With no drive attached, both forms of GetUSBRoot give null.
            Storage.Drive(false);
            Assert.Null(await FileHandler.GetUSBRootAsync());
            Assert.Null(FileHandler.GetUSBRoot());

            // With a drive, the root is the MIZ-21C folder on USB1, and that folder exists on the
            // drive afterwards.
            Storage.Drive(true);
            Assert.EndsWith(@"\RemovableDevices\USB1\MIZ-21C", (await FileHandler.GetUSBRootAsync()).Path);
            Assert.EndsWith(@"\RemovableDevices\USB1\MIZ-21C", FileHandler.GetUSBRoot().Path);
            Assert.True(Directory.Exists(Storage.Real("RemovableDevices/USB1/MIZ-21C")));
        }

        [Fact]
        public void LoadedStringsTranslateAndOthersStayAsTheyAre()
        {
            Aapp.lang_strings.Clear();
            FileHandler.LoadLangStrings(Language.CHINESE, Aapp.lang_strings);
            // The key is the English format text; the Chinese one keeps the {0} and {1}
            // placeholders and the line break.
            string copy = Aapp.Translate("Cannot copy {0}:\n{1}");
            string other = Aapp.Translate("Not a library text");
            Aapp.lang_strings.Clear();

            Assert.Equal("无法复制 {0}：\n{1}", copy);
            Assert.Equal("Not a library text", other);
        }

        [Fact]
        public void ClearingEmptiesTheLocalFoldersAndTheCacheOnlyAfterARestore()
        {
            Storage.Write("Pictures/Miz21/d/2026/p.jpg", "p");
            Storage.Write("Documents/Data Files/d/2026/f.dat", "f");
            Storage.Write("Documents/Applications/t.txt", "t");
            Storage.Write("LocalCache/c.tmp", "c");

            FileHandler.ClearLocalPictures();
            FileHandler.ClearLocalDFiles();
            FileHandler.ClearLocalTechniques();
            // The three Clear methods empty Miz21, Data Files and Applications but keep the
            // folders themselves.
            Assert.Empty(Directory.GetFileSystemEntries(Storage.Real("Pictures/Miz21")));
            Assert.Empty(Directory.GetFileSystemEntries(Storage.Real("Documents/Data Files")));
            Assert.Empty(Directory.GetFileSystemEntries(Storage.Real("Documents/Applications")));

            // Before a restore, ClearLocalCache throws and c.tmp stays; Assert.Throws<Exception>
            // passes only for the exact type Exception, not a subclass.
            Assert.Throws<Exception>(() => FileHandler.ClearLocalCache());
            Assert.True(File.Exists(Storage.Real("LocalCache/c.tmp")));
            RestoredOptions.Restore();
            // After Restore sets backup_restored, the same call empties LocalCache.
            FileHandler.ClearLocalCache();
            Assert.Empty(Directory.GetFileSystemEntries(Storage.Real("LocalCache")));
        }

        [Fact]
        public void RenameReplacesAFileThatHasTheNewName()
        {
            Storage.Write("Documents/rename/old.txt", "renamed");
            Storage.Write("Documents/rename/taken.txt", "replaced");

            // Renaming onto taken.txt replaces that file: only taken.txt is left, and it holds
            // old.txt's text.
            FileHandler.RenameItem(FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "rename"), "old.txt"), "taken.txt");

            Assert.Equal(new[] { "taken.txt" }, Directory.GetFiles(Storage.Real("Documents/rename")).Select(Path.GetFileName));
            Assert.Equal("renamed", File.ReadAllText(Storage.Real("Documents/rename/taken.txt")));
        }

        [Fact]
        public void DeleteItemDeletesFilesFoldersOrOnlyAFoldersContents()
        {
            Storage.Write("Documents/delete/f.txt", "f");
            Storage.Write("Documents/delete/tree/sub/t.txt", "t");
            Storage.Write("Documents/delete/kept/sub/k.txt", "k");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "delete");

            Assert.True(FileHandler.DeleteItem(FileHandler.GetFile(folder, "f.txt")));
            Assert.True(FileHandler.DeleteItem(Storage.Folder(folder, "tree")));
            // true deletes only kept's contents, its subfolder included, and keeps kept itself;
            // each call returns true on success.
            Assert.True(FileHandler.DeleteItem(Storage.Folder(folder, "kept"), true));

            Assert.Equal(new[] { "kept" }, Directory.GetFileSystemEntries(Storage.Real("Documents/delete")).Select(Path.GetFileName));
            Assert.Empty(Directory.GetFileSystemEntries(Storage.Real("Documents/delete/kept")));

            // A file that can't be deleted (an immutable one can't be, even by root) keeps its
            // folder, and the delete says so.
            string stuck = Storage.Write("Documents/stuck/s.txt", "s");
            // chattr +i makes the file immutable; where that does not succeed, the check is
            // skipped.
            if (Chattr("+i", stuck))
            {
                try
                {
                    // The folder's delete fails on the immutable file, so DeleteItem returns
                    // false.
                    Assert.False(FileHandler.DeleteItem(Storage.Folder(FileHandler.DocumentsLibrary(), "stuck")));
                }
                finally
                {
                    // Clearing the flag in finally lets the file be removed later even when the
                    // assertion fails.
                    Chattr("-i", stuck);
                }
            }
        }

        /// <summary>
        /// Runs chattr with the flag and path and reports whether it exited with code 0.
        /// </summary>
        static bool Chattr(string flag, string path)
        {
            using var chattr = Process.Start("chattr", new[] { flag, path });
            chattr.WaitForExit();
            return chattr.ExitCode == 0;
        }

        [Fact]
        public async Task SizesAndTheSpaceThatALocalOrUsbWriteNeeds()
        {
            Storage.Write("Documents/size/s.txt", "12345");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "size");
            // "12345" is 5 bytes, so the size is 5.
            Assert.Equal(5UL, await FileHandler.GetFileSize(FileHandler.GetFile(folder, "s.txt")));

            ulong free = await FileHandler.GetFreeSpace(folder);
            ulong margin = 50_000_000;
            // GetFreeSpace must agree with the volume's free space within 50 MB, since other
            // writes can change it in between.
            Assert.InRange((ulong)new DriveInfo(Storage.Real("Documents")).AvailableFreeSpace, free - margin, free + margin);
            // A USB write needs only its own size, a local one about 1 GB more.
            Assert.True(FileHandler.CheckDiskSpace(folder, true, free - margin));
            // Asking for free - margin leaves less than about 1 GB spare, so a local write is
            // refused while the USB write above is allowed.
            Assert.False(FileHandler.CheckDiskSpace(folder, false, free - margin));
            // The guard keeps free - margin - 1_000_000_000 from wrapping below zero as an
            // unsigned value; e.g. with 5 GB free, asking for 3.95 GB leaves 1.05 GB, which a
            // local write accepts.
            if (free > 2 * margin + 1_000_000_000)
                Assert.True(FileHandler.CheckDiskSpace(folder, false, free - margin - 1_000_000_000));
        }
    }
}
