// Stand-in for the Windows Runtime's Windows.ApplicationModel: the installed location is the
// folder that the running program was loaded from.
using System;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public static Package Current { get; } = new Package();
        public StorageFolder InstalledLocation => new StorageFolder(System.IO.Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
    }
}
