/*
 * Checks that UsbComm connects only to HID devices whose PID is on its list, tells its handlers of
 * connect ("0:01"), disconnect ("0:00") and incoming data ("1:" and the payload in hex), and
 * writes outgoing frames as padded reports. USBDriver plugs and unplugs device paths;
 * UsbComm.CheckForConnectionFromList rescans after a change, so tests that unplug call it
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;
using USB;
using Xunit;

namespace AmpPRO.Tests
{
    [Collection("UsbComm")]
    public class UsbCommTests : UsbTestBase
    {
        /// <summary>
        /// Same vendor as the application device, but PID 0fff is not on the list.
        /// </summary>
        private const string UnlistedPath = @"\\?\hid#vid_04d8&pid_0fff#7&2c3d4e5f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        [Fact]
        public void PluggingInAListedDeviceConnectsIt()
        {
            Connect(ApplicationPath);

            Assert.True(UsbComm.IsConnected());
            Assert.Equal(UsbComm.DeviceMode.APPLICATION, UsbComm.GetDeviceMode());
            Assert.Equal("pid_010b", UsbComm.GetConnectedPid());
            // Connecting raises exactly one event, the connect notice.
            Assert.Equal(new[] { "0:01" }, Events);
        }

        [Fact]
        public void AReportFromTheDeviceReachesTheHandlersWithoutItsReportId()
        {
            Connect(ApplicationPath);

            USBDriver.DeviceSends(ApplicationPath, 0x00, 0x06, 0x15, 0x01);

            WaitUntil(() => Events.Count == 2);
            // The leading 0x00 report ID is dropped, so handlers see only 06 15 01.
            Assert.Equal("1:061501", Events[1]);
        }

        [Fact]
        public void SendWritesPaddedReportsInOrder()
        {
            Connect(ApplicationPath);

            UsbComm.Send(new byte[] { 0xAB, 0x01, 0x02 });
            UsbComm.Send(new byte[] { 0xF0 });

            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 2);
            var reports = USBDriver.SentToDevice(ApplicationPath);
            // Every report is 65 bytes: the 0x00 report ID plus 64 data bytes, padded with zeros.
            Assert.All(reports, r => Assert.Equal(65, r.Length));
            Assert.Equal(new byte[] { 0x00, 0xAB, 0x01, 0x02 }.Concat(new byte[61]), reports[0]);
            Assert.Equal(new byte[] { 0x00, 0xF0 }.Concat(new byte[63]), reports[1]);
        }

        [Fact]
        public void UnpluggingDisconnects()
        {
            Connect(ApplicationPath);

            USBDriver.UnplugAll();
            UsbComm.CheckForConnectionFromList();

            Assert.False(UsbComm.IsConnected());
            Assert.Equal("0:00", Events.Last());
        }

        [Fact]
        public void ASwitchToTheBootloaderEndsTheOldConnectionAndOpensTheNewOne()
        {
            Connect(ApplicationPath);

            USBDriver.UnplugAll();
            Connect(BootloaderPath);

            // The old connection's disconnect comes before the new one's connect.
            Assert.Equal(new[] { "0:01", "0:00", "0:01" }, Events);
            Assert.Equal(UsbComm.DeviceMode.BOOTLOADER, UsbComm.GetDeviceMode());
            Assert.Equal("pid_0106", UsbComm.GetConnectedPid());
        }

        [Fact]
        public void AnotherHidDeviceLeavingKeepsTheConnection()
        {
            USBDriver.PlugIn(UnlistedPath);
            Connect(ApplicationPath);

            USBDriver.Unplug(UnlistedPath);
            UsbComm.CheckForConnectionFromList();

            // Losing an unlisted device does not drop the listed one or raise any event.
            Assert.True(UsbComm.IsConnected());
            Assert.Equal(new[] { "0:01" }, Events);
        }

        [Fact]
        public void CountingDevicesKeepsTheConnectedHandleWriting()
        {
            USBDriver.PlugIn(ApplicationPath);
            USBHID hid = new USBHID("vid_04d8", "pid_010b");
            Assert.True(hid.detectDevice());

            // Counting devices with empty lists must leave the handle from detectDevice open, as
            // the write below shows.
            Assert.Equal(1, hid.detectNumberOfDevices("vid_04d8", "pid_010b", new List<string>(), new List<int>()));

            Assert.True(hid.writeData(new byte[] { 0xAB }));
            Assert.Single(USBDriver.SentToDevice(ApplicationPath));
        }

        [Fact]
        public void ADeviceWhosePidIsNotListedIsNotConnected()
        {
            Connect(UnlistedPath);

            Assert.False(UsbComm.IsConnected());
            // An unlisted device raises no event at all, not even a disconnect.
            Assert.Empty(Events);
        }
    }
}
