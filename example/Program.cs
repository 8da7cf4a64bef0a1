/*
 * Loads the English texts and hands one dispatcher to both the shared file processor and the
 * system options. It then queues exports of the Data Files and Miz21 folders, starts the processor
 * and polls until nothing remains. Last, it lists every file under the drive's root folder and
 * prints each problem the processor recorded.
 */
using System;
using System.Threading.Tasks;
using Utilities;
using Windows.Storage;
using Windows.UI.Core;

namespace Example
{
    /// <summary>
    /// A caller of the library: exports the local data files and pictures to the USB drive.
    /// </summary>
    public static class Program
    {
        public static async Task Main()
        {
            FileHandler.LoadLangStrings(Language.ENGLISH, Aapp.lang_strings);
            var dispatcher = new CoreDispatcher();
            FileHandler.Processor.Dispatcher = dispatcher;
            var options = new SystemOptions();
            await options.InitAsync(dispatcher, true);
            Console.WriteLine("UsbAvailable " + options.UsbAvailable);
            Console.WriteLine("UsbRoot " + SystemOptions.UsbRoot);

            FileHandler.Processor.Export(FileHandler.GetFolder(FileHandler.DocumentsLibrary(), "Data Files"), false);
            FileHandler.Processor.Export(FileHandler.GetFolder(FileHandler.PicturesLibrary(), "Miz21"), false);
            FileHandler.Processor.Kickoff();
            // Kickoff is not awaited, so this loop checks Remain every 100 ms until the queued
            // count reaches zero.
            while (FileHandler.Processor.Remain > 0)
                await Task.Delay(100);

            var usb = await FileHandler.GetUSBRootAsync();
            // The +1 skips the '\' after the removable-devices path, so a file prints from its
            // drive folder on, e.g. USB1\MIZ-21C\... for a drive folder named USB1.
            if (usb != null)
                await PrintFiles(usb, KnownFolders.RemovableDevices.Path.Length + 1);
            foreach (var problem in FileHandler.Processor.Messages)
                Console.WriteLine(problem.Message);
        }

        /// <summary>
        /// Recurses into each subfolder with the same start, so only files are printed, never
        /// folders.
        /// </summary>
        static async Task PrintFiles(StorageFolder folder, int start)
        {
            foreach (var item in await folder.GetItemsAsync())
            {
                if (item is StorageFolder sub)
                    await PrintFiles(sub, start);
                else
                    Console.WriteLine("On the drive: " + item.Path.Substring(start));
            }
        }
    }
}
