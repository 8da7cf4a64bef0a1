/*
 * Plugs the USB1 drive folder in and out under the test storage root and checks that SystemOptions
 * follows it. Each change should raise one UsbPresenceChanged event and both availability property
 * notices, with UsbRoot already updated when listeners read it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Core;
using Xunit;

namespace Utilities.Tests
{
    public class SystemOptionsTests
    {
        [Fact]
        public async Task UsbPresenceFollowsTheDriveFolderWithOneNoticePerChange()
        {
            // Detaching first means the test starts with no drive, whatever earlier tests left
            // behind.
            Storage.Drive(false);
            var options = new SystemOptions();
            // Listeners read the root path when told of a change.
            var roots = new List<string>();
            var changed = new List<string>();
            options.UsbPresenceChanged += (_, __) => roots.Add(SystemOptions.UsbRoot);
            options.PropertyChanged += (_, e) => changed.Add(e.PropertyName + " " + SystemOptions.UsbRoot);

            await options.InitAsync(new CoreDispatcher(), true);
            Assert.True(options.UsbNotAvailable);
            Assert.Equal("", SystemOptions.UsbRoot);

            Storage.Drive(true);
            await Storage.Until(() => options.UsbAvailable);
            Assert.False(options.UsbNotAvailable);
            string root = SystemOptions.UsbRoot;
            Assert.EndsWith(@"\RemovableDevices\USB1\MIZ-21C", root);

            Storage.Drive(false);
            await Storage.Until(() => options.UsbNotAvailable);
            Assert.Equal("", SystemOptions.UsbRoot);
            Assert.Equal(new[] { root, "" }, roots);
            // Both property names are reported on every change, so two changes give four entries.
            Assert.Equal(new[] { "UsbAvailable " + root, "UsbNotAvailable " + root, "UsbAvailable ", "UsbNotAvailable " }, changed);
        }
    }
}
