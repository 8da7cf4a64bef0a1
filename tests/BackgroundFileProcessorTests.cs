using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Utilities.Tests
{
    public class BackgroundFileProcessorTests
    {
        [Fact]
        public async Task ExportPutsDataFilesAndPicturesUnderTheirFoldersOnTheDrive()
        {
            string usb = Storage.Drive(true);
            Storage.Write("Documents/Data Files/dx/2026/a.dat", "data");
            Storage.Write("Pictures/Miz21/dx/2026/b.jpg", "picture");

            FileHandler.Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.DocumentsLibrary(), "Data Files", "dx", "2026"), "a.dat"));
            FileHandler.Processor.Export(FileHandler.GetFile(Storage.Folder(FileHandler.PicturesLibrary(), "Miz21", "dx", "2026"), "b.jpg"));
            await Storage.Done();

            Assert.Equal("data", File.ReadAllText(Path.Combine(usb, "MIZ-21C/Data Files/dx/2026/a.dat")));
            Assert.Equal("picture", File.ReadAllText(Path.Combine(usb, "MIZ-21C/Pictures/dx/2026/b.jpg")));
        }

        [Fact]
        public async Task DeleteOfAFileQueuedForCopyingIsRefusedInTheLoadedLanguage()
        {
            Aapp.lang_strings.Clear();
            FileHandler.LoadLangStrings(Language.GERMAN, Aapp.lang_strings);
            Storage.Write("Documents/queued/c.txt", "c");
            var folder = Storage.Folder(FileHandler.DocumentsLibrary(), "queued");
            var file = FileHandler.GetFile(folder, "c.txt");

            FileHandler.Processor.QueueCopy(file, Storage.Folder(folder, "to"));
            await FileHandler.Processor.Delete(file);
            await Storage.Done();
            Aapp.lang_strings.Clear();

            Assert.Contains(FileHandler.Processor.Messages, m => m.Message == "c.txt kann nicht gelöscht werden\nEs ist zum Kopieren vorgesehen" && !m.IsCopy);
            Assert.True(File.Exists(Path.Combine(Storage.Root, "Documents/queued/c.txt")));
            Assert.True(File.Exists(Path.Combine(Storage.Root, "Documents/queued/to/c.txt")));
        }
    }
}
