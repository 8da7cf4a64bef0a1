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
    }
}
