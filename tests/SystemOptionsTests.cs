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
            Storage.Drive(false);
            var options = new SystemOptions();
            int presence = 0;
            var changed = new List<string>();
            options.UsbPresenceChanged += (_, __) => presence++;
            options.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            await options.InitAsync(new CoreDispatcher(), true);
            Assert.True(options.UsbNotAvailable);
            Assert.Equal("", SystemOptions.UsbRoot);

            Storage.Drive(true);
            await Storage.Until(() => SystemOptions.UsbRoot != "");
            Assert.True(options.UsbAvailable);
            Assert.False(options.UsbNotAvailable);
            Assert.EndsWith(@"\RemovableDevices\USB1\MIZ-21C", SystemOptions.UsbRoot);

            Storage.Drive(false);
            await Storage.Until(() => SystemOptions.UsbRoot == "");
            Assert.False(options.UsbAvailable);
            Assert.Equal(2, presence);
            Assert.Equal(new[] { "UsbAvailable", "UsbNotAvailable", "UsbAvailable", "UsbNotAvailable" }, changed);
        }
    }
}
