/*
 * Tests the background file processor shared through FileHandler.Processor: deletes, copies and
 * exports are queued, counted in Total and Remain and run by a worker. Any job that cannot be done
 * leaves a FileManagementProblem in Messages. A call passing false only queues its job, which
 * waits for Kickoff; calls without it start the work as well, as the tests that never call Kickoff
 * show. Since the processor is shared, Messages can hold problems from other tests, so tests look
 * for their own with Assert.Contains or compare counts, and each test that sets Dispatcher or a
 * PropertyChanged handler sets it back.
 */
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Core;
using Xunit;

namespace Utilities.Tests
{
    public class BackgroundFileProcessorTests
    {
        static BackgroundFileProcessor Processor => FileHandler.Processor;

        [Fact]
        public async Task DeletesRunInTheBackgroundAndAreCounted()
        {
            Storage.Write("Documents/bgdelete/f.txt", "f");
            Storage.Write("Documents/bgdelete/tree/sub/t.txt", "t");
            Storage.Write("Documents/bgdelete/tree/u.txt", "u");
            Storage.Write("Documents/bgdelete/contents/c.txt", "c");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "bgdelete");

            await Processor.Delete(FileHandler.GetFile(folder, "f.txt"), false);
            // A folder delete also queues its contents: tree brings t.txt, sub and u.txt along
            // with tree itself, four of the five counted jobs.
            await Processor.Delete(Storage.Folder(folder, "tree"), false);
            await Processor.DeleteFolderContents(Storage.Folder(folder, "contents"), false);
            // f.txt, t.txt, sub, u.txt and tree are counted in Total; the discreet contents only in Remain.
            Assert.Equal(5, Processor.Total);
            Assert.Equal(6, Processor.Remain);
            // Up to here the jobs are only queued; Kickoff lets the worker run them.
            Processor.Kickoff();
            await Storage.Done();

            Assert.False(File.Exists(Storage.Real("Documents/bgdelete/f.txt")));
            Assert.False(Directory.Exists(Storage.Real("Documents/bgdelete/tree")));
            Assert.False(File.Exists(Storage.Real("Documents/bgdelete/contents/c.txt")));
            // DeleteFolderContents removes c.txt but keeps the contents folder itself.
            Assert.True(Directory.Exists(Storage.Real("Documents/bgdelete/contents")));
        }

        [Fact]
        public async Task JobsQueuedWhileTheWorkerRunsAreAllRun()
        {
            // A job queued on the dispatcher just as the worker's loop ends, after its last count.
            Storage.Write("Documents/late/first.txt", "f");
            Storage.Write("Documents/late/late.txt", "l");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "late");
            var dispatcher = new CoreDispatcher();
            bool queued = false;
            PropertyChangedEventHandler queueLate = (_, e) =>
            {
                // The queued flag lets the late job be queued only once; without it, the Remain of
                // 0 after late.txt's own delete would queue another delete of a file already gone.
                if (e.PropertyName == "Remain" && Processor.Remain == 0 && !queued)
                {
                    queued = true;
                    // The 200 ms sleep runs on the dispatcher's thread, so the new Delete comes a
                    // while after Remain reached 0; the discards keep the handler from waiting for
                    // it.
                    _ = dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { Thread.Sleep(200); _ = Processor.Delete(FileHandler.GetFile(folder, "late.txt")); });
                }
            };
            Processor.Dispatcher = dispatcher;
            Processor.PropertyChanged += queueLate;
            await Processor.Delete(FileHandler.GetFile(folder, "first.txt"));
            await Storage.Done();
            // Detaching the handler and clearing Dispatcher keeps them from acting on later tests
            // that share the processor.
            Processor.PropertyChanged -= queueLate;
            Processor.Dispatcher = null;
            // An empty folder shows late.txt was deleted too, so a job queued after the count
            // reached 0 was still run.
            Assert.Empty(Directory.GetFiles(Storage.Real("Documents/late")));

            // Without a dispatcher, the caller deletes a queued file again and again, leaving the
            // worker a moment between scans, while the worker runs through a long queue.
            for (int round = 0; round < 2; round++)
            {
                for (int i = 0; i < 1000; i++)
                    Storage.Write($"Documents/many/{round}/{i}.txt", "m");
                var many = Storage.Folder(FileHandler.DocumentsLibrary(), "many", round.ToString());
                // With false, the 1000 deletes only fill the queue; Kickoff below starts the
                // worker on all of them.
                for (int i = 0; i < 1000; i++)
                    await Processor.Delete(FileHandler.GetFile(many, $"{i}.txt"), false);
                var last = FileHandler.GetFile(many, "999.txt");
                Processor.Kickoff();
                while (Processor.Remain > 0)
                {
                    // Delete without false is called again and again on a file that is still
                    // queued or already deleted; the loop ends only when Remain reaches 0, so a
                    // lost count would hang the test instead of failing it.
                    await Processor.Delete(last);
                    Thread.SpinWait(500);
                }
            }
            await Storage.Done();
            // Both rounds' 2000 files must be gone.
            Assert.Empty(Directory.GetFiles(Storage.Real("Documents/many"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task CopyingAFolderTreeMakesItsSubfoldersAndForceReplacesADifferentFile()
        {
            Storage.Write("Documents/bgcopy/tree/a.txt", "new a");
            Storage.Write("Documents/bgcopy/tree/sub/b.txt", "b");
            Storage.Write("Documents/bgcopy/dest/a.txt", "old");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "bgcopy");

            // true makes the copy replace dest/a.txt, which holds a different file ("old" against
            // "new a"); compare ACopyOntoAFileOfTheSameNameNeverOverwritesIt, where nothing is
            // replaced without it.
            await Processor.QueueCopy(Storage.Folder(folder, "tree"), Storage.Folder(folder, "dest"), true);
            // The subfolder exists before Kickoff: queuing the tree makes its folders at once and
            // leaves only the file copies to the worker.
            Assert.True(Directory.Exists(Storage.Real("Documents/bgcopy/dest/sub")));
            Processor.Kickoff();
            await Storage.Done();

            Assert.Equal("new a", File.ReadAllText(Storage.Real("Documents/bgcopy/dest/a.txt")));
            Assert.Equal("b", File.ReadAllText(Storage.Real("Documents/bgcopy/dest/sub/b.txt")));
        }

        [Fact]
        public async Task ExportPutsDataFilesAndPicturesUnderTheirFoldersOnTheDrive()
        {
            // Drive(true) gives the real path of the attached drive, under which the exported
            // files are checked.
            string usb = Storage.Drive(true);
            Storage.Write("Documents/Data Files/dx/2026/a.dat", "data");
            Storage.Write("Pictures/Miz21/dx/2026/b.jpg", "picture");

            Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "Data Files", "dx", "2026"), "a.dat"), false);
            // Each file keeps its path below its library folder, but Miz21 becomes Pictures:
            // Documents/Data Files/dx/2026/a.dat goes to MIZ-21C/Data Files/dx/2026/a.dat, and
            // Pictures/Miz21/dx/2026/b.jpg goes to MIZ-21C/Pictures/dx/2026/b.jpg.
            Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.PicturesLibrary(), "Miz21", "dx", "2026"), "b.jpg"), false);
            Processor.Kickoff();
            await Storage.Done();

            Assert.Equal("data", File.ReadAllText(Path.Combine(usb, "MIZ-21C/Data Files/dx/2026/a.dat")));
            Assert.Equal("picture", File.ReadAllText(Path.Combine(usb, "MIZ-21C/Pictures/dx/2026/b.jpg")));
        }

        [Fact]
        public async Task ASecondDeleteOfAQueuedFileIsIgnored()
        {
            Storage.Write("Documents/twice/f.txt", "f");
            var file = FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "twice"), "f.txt");

            await Processor.Delete(file, false);
            await Processor.Delete(file, false);
            // The second Delete of the same queued file adds no job, so Remain is 1, not 2.
            Assert.Equal(1, Processor.Remain);
            Processor.Kickoff();
            await Storage.Done();
            Assert.False(File.Exists(Storage.Real("Documents/twice/f.txt")));
        }

        [Fact]
        public async Task DeleteOfAFileQueuedForCopyingIsRefusedInTheLoadedLanguage()
        {
            Aapp.lang_strings.Clear();
            // With German strings loaded, the processor's messages come out in German.
            FileHandler.LoadLangStrings(Language.GERMAN, Aapp.lang_strings);
            Storage.Write("Documents/queued/c.txt", "c");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "queued");
            var file = FileHandler.GetFile(folder, "c.txt");

            // The copy is queued first, so the delete that follows finds the file reserved for
            // copying.
            Processor.QueueCopy(file, Storage.Folder(folder, "to"));
            // This Delete, without false, starts the worker: the delete is refused and the copy
            // still runs, as the file stays and its copy appears.
            await Processor.Delete(file);
            await Storage.Done();
            // Clearing the strings keeps later tests in English.
            Aapp.lang_strings.Clear();

            // !IsCopy marks the problem as the delete's, not the copy's.
            Assert.Contains(Processor.Messages, m => m.Message == "c.txt kann nicht gelöscht werden\nEs ist zum Kopieren vorgesehen" && !m.IsCopy);
            Assert.True(File.Exists(Storage.Real("Documents/queued/c.txt")));
            Assert.True(File.Exists(Storage.Real("Documents/queued/to/c.txt")));
        }

        [Fact]
        public async Task CopiesWithNoDestinationAreRefusedWithAMessage()
        {
            // o.txt is queued while a drive is attached, n.dat after it is removed, and Other is
            // copied to a null destination; each ends in the same message, naming its own item.
            Storage.Drive(true);
            Storage.Write("Documents/Other/dn/2026/o.txt", "o");
            Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "Other", "dn", "2026"), "o.txt"));
            Storage.Drive(false);
            Storage.Write("Documents/Data Files/dn/2026/n.dat", "n");
            Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "Data Files", "dn", "2026"), "n.dat"));
            await Processor.QueueCopy(Storage.Folder(FileHandler.DocumentsLibrary(), "Other"), null);
            await Storage.Done();

            Assert.Contains(Processor.Messages, m => m.Message == "Cannot copy o.txt\nThe destination cannot be created" && m.IsCopy);
            Assert.Contains(Processor.Messages, m => m.Message == "Cannot copy n.dat\nThe destination cannot be created" && m.IsCopy);
            // A folder copy with no destination is reported under the folder's own name.
            Assert.Contains(Processor.Messages, m => m.Message == "Cannot copy Other\nThe destination cannot be created" && m.IsCopy);
        }

        [Fact]
        public async Task ACopyOntoAFileOfTheSameNameNeverOverwritesIt()
        {
            Storage.Write("Documents/same/from/s.txt", "new");
            Storage.Write("Documents/same/from/o.txt", "longer");
            Storage.Write("Documents/same/to/s.txt", "old");
            Storage.Write("Documents/same/to/o.txt", "old");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "same");
            // Messages is shared with other tests, so the count before is kept to check that this
            // copy adds none.
            int messages = Processor.Messages.Count;

            // The same size counts as done; another size is left alone. Neither is a problem.
            Processor.Dispatcher = new CoreDispatcher();
            // s.txt has 3 bytes on both sides ("new", "old") and counts as done; o.txt has 6
            // ("longer") against 3 and is left alone, so both keep "old".
            await Processor.QueueCopy(Storage.Folder(folder, "from"), Storage.Folder(folder, "to"));
            Processor.Kickoff();
            await Storage.Done();
            Processor.Dispatcher = null;

            Assert.Equal("old", File.ReadAllText(Storage.Real("Documents/same/to/s.txt")));
            Assert.Equal("old", File.ReadAllText(Storage.Real("Documents/same/to/o.txt")));
            Assert.Equal(messages, Processor.Messages.Count);
        }

        [Fact]
        public async Task JobsThatFailAddTheirMessageThroughTheDispatcher()
        {
            Storage.Write("Documents/failing/gone.txt", "g");
            Storage.Write("Documents/failing/dir/a.txt", "a");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "failing");
            var gone = FileHandler.GetFile(folder, "gone.txt");

            Processor.Dispatcher = new CoreDispatcher();
            // gone.txt is queued for copying and then removed from disk before Kickoff, so its
            // copy fails when run.
            Processor.QueueCopy(gone, Storage.Folder(folder, "to"));
            // dir is queued for deletion with only a.txt inside; late.txt is written afterwards,
            // so the folder is not empty when its turn comes.
            await Processor.Delete(Storage.Folder(folder, "dir"), false);
            File.Delete(Storage.Real("Documents/failing/gone.txt"));
            Storage.Write("Documents/failing/dir/late.txt", "l");
            Processor.Kickoff();
            await Storage.Done();
            Processor.Dispatcher = null;

            // The copy's message is "Cannot copy gone.txt:" with a line of the error's text, and
            // Item is the very StorageFile passed to QueueCopy.
            Assert.Contains(Processor.Messages, m => m.Message.StartsWith("Cannot copy gone.txt:\n") && m.IsCopy && m.Item == gone);
            Assert.Contains(Processor.Messages, m => m.Message == "Cannot delete folder dir\nIt is not empty" && !m.IsCopy);
            // late.txt was never queued and stays on disk.
            Assert.True(File.Exists(Storage.Real("Documents/failing/dir/late.txt")));
        }
    }
}
