/*
 * Drives AmpPRODevice's AP4 options module against UsbComm, with USBDriver injecting the device's
 * replies and recording every report written to it. Each test connects, answers the configuration
 * request with two capability bytes that decide which option reads follow, then feeds replies or
 * issues sets and checks stored values and the RX/TX pending flags. Frames as shown carry 0xAB and
 * a command byte, then 0x02 for a read, 0x01 for a set or 0x00 for a reply, then a data length.
 * UsbComm is static and shared by the "UsbComm" collection, so each test's device must unhook
 * itself in Dispose.
 */
using System;
using System.Linq;
using System.Reflection;
using AmpPRODev;
using USB;
using Xunit;
using Opt = AmpPRODev.AmpPRODevice.AP4_Options_value_enum;

namespace AmpPRO.Tests
{
    /// <summary>
    /// The AP4 options through AmpPRODevice as MainWindow creates it, with the amplifier played
    /// through the USB stand-in.
    /// </summary>
    [Collection("UsbComm")]
    public class ConfigureTests : UsbTestBase
    {
        /// <summary>
        /// Every value, pending flag and availability checked below belongs to this one module.
        /// </summary>
        private const AmpPRODevice.APModules Mod = AmpPRODevice.APModules.AP4OptionsMod;
        private readonly AmpPRODevice device = new AmpPRODevice();

        public override void Dispose()
        {
            // Builds a delegate bound to this device's non-public UsbUpdate; delegates compare
            // equal by target and method, so this matches the one registered for this instance and
            // lets it be removed, keeping later tests from driving a stale device through the
            // shared UsbComm.
            MethodInfo handler = typeof(AmpPRODevice).GetMethod("UsbUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
            UsbComm.RemoveDelegate((UsbComm.UsbUpdate)Delegate.CreateDelegate(typeof(UsbComm.UsbUpdate), device, handler));
            base.Dispose();
        }

        private static void DeviceSends(params byte[] frame)
        {
            // Prepends the 0x00 report ID that a real input report carries, so the frame reaches
            // the handlers as they would see it.
            USBDriver.DeviceSends(ApplicationPath, new byte[] { 0x00 }.Concat(frame).ToArray());
        }

        /// <summary>
        /// Connects, waits for the configuration request and answers it with these capability
        /// bytes; returns once the reads it brings have gone out.
        /// </summary>
        private void Configure(byte capabilities4, byte capabilities5, int expectedReads)
        {
            Connect(ApplicationPath);
            // The single report so far is the configuration request; replying before it goes out
            // would race the device's own request.
            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 1);
            // Reply to command 0x01 with two data bytes, the capabilities, which decide how many
            // option reads the device sends next.
            DeviceSends(0xAB, 0x01, 0x00, 0x02, capabilities4, capabilities5);
            // One request plus the expected reads; a count that never arrives means the capability
            // bytes brought a different set of reads.
            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 1 + expectedReads);
        }

        [Fact]
        public void ConnectingSendsTheConfigurationRequest()
        {
            Connect(ApplicationPath);

            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 1);
            // The configuration request is a read (0x02) of command 0x01 with no data.
            Assert.Equal(new byte[] { 0xAB, 0x01, 0x02, 0x00 }, SentFrames(ApplicationPath, 4)[0]);
            // The module counts as available as soon as the application-mode device connects,
            // before any reply.
            Assert.True(device.isModuleAvailable(Mod));
        }

        [Theory]
        [InlineData(0xFF, 0xFC, new byte[] { 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x0E, 0x0F, 0x10, 0x09, 0x0A, 0x0B, 0x0C, 0x0D })]
        [InlineData(0x00, 0x80, new byte[] { 0x09, 0x0A, 0x0C })]
        [InlineData(0x00, 0x20, new byte[] { 0x09, 0x0A })]
        public void TheConfigurationReplyBringsTheReadsOfTheReportedOptions(byte capabilities4, byte capabilities5, byte[] commands)
        {
            Configure(capabilities4, capabilities5, commands.Length);
            // WaitUntil stops at the expected count; the pause lets any surplus read arrive so the
            // full comparison below can catch it.
            System.Threading.Thread.Sleep(100);

            var reads = SentFrames(ApplicationPath, 4).Skip(1).ToList();
            Assert.Equal(commands, reads.Select(f => f[1]));
            // Each read has the same shape as the configuration request, only with its own command
            // byte.
            Assert.All(reads, f => Assert.Equal(new byte[] { 0xAB, f[1], 0x02, 0x00 }, f));
        }

        [Fact]
        public void CurrentRepliesFillTheValuesThePageReads()
        {
            // All capabilities on, so all fifteen options await a reply and are pending for RX.
            Configure(0xFF, 0xFC, 15);

            DeviceSends(0xAB, 0x02, 0x00, 0x01, 40);
            DeviceSends(0xAB, 0x03, 0x00, 0x01, 60);
            DeviceSends(0xAB, 0x04, 0x00, 0x01, 70);
            DeviceSends(0xAB, 0x05, 0x00, 0x01, 1);
            DeviceSends(0xAB, 0x06, 0x00, 0x01, 0);
            DeviceSends(0xAB, 0x07, 0x00, 0x01, 1);
            DeviceSends(0xAB, 0x08, 0x00, 0x01, 1);
            DeviceSends(0xAB, 0x09, 0x00, 0x01, 1);
            // Two-byte replies hold a frequency code then a Q code: here 2 becomes FREQ_80HZ and 5
            // becomes Q_1P5.
            DeviceSends(0xAB, 0x0A, 0x00, 0x02, 2, 5);
            DeviceSends(0xAB, 0x0B, 0x00, 0x02, 6, 2);
            DeviceSends(0xAB, 0x0C, 0x00, 0x02, 11, 4);
            DeviceSends(0xAB, 0x0D, 0x00, 0x01, 30);
            DeviceSends(0xAB, 0x0E, 0x00, 0x01, 80);
            DeviceSends(0xAB, 0x0F, 0x00, 0x01, 90);
            DeviceSends(0xAB, 0x10, 0x00, 0x01, 100);
            // Returns once every option read has been answered, so all values below are settled.
            WaitUntil(device.check_if_all_pending_RX_complete);

            Assert.Equal((byte)40, device.GetValue(Mod, (int)Opt.MIN_VOL));
            Assert.Equal((byte)60, device.GetValue(Mod, (int)Opt.output_chimes_vol));
            Assert.Equal((byte)70, device.GetValue(Mod, (int)Opt.audio_overlay_vol));
            Assert.Equal(true, device.GetValue(Mod, (int)Opt.Rear_Chimes));
            Assert.Equal(false, device.GetValue(Mod, (int)Opt.Front_Chimes));
            Assert.Equal(true, device.GetValue(Mod, (int)Opt.chimes));
            Assert.Equal(true, device.GetValue(Mod, (int)Opt.voice_retain));
            Assert.Equal(true, device.GetValue(Mod, (int)Opt.EQ_3BAND_EN));
            Assert.Equal(AP4Options.EqFreq.FREQ_80HZ, device.GetValue(Mod, (int)Opt.EQ_3BAND_BASS_F));
            Assert.Equal(AP4Options.EqQFactor.Q_1P5, device.GetValue(Mod, (int)Opt.EQ_3BAND_BASS_Q));
            Assert.Equal(AP4Options.EqFreq.FREQ_1000HZ, device.GetValue(Mod, (int)Opt.EQ_3BAND_MID_F));
            Assert.Equal(AP4Options.EqQFactor.Q_0P75, device.GetValue(Mod, (int)Opt.EQ_3BAND_MID_Q));
            Assert.Equal(AP4Options.EqFreq.FREQ_12500HZ, device.GetValue(Mod, (int)Opt.EQ_3BAND_TREB_F));
            Assert.Equal(AP4Options.EqQFactor.Q_1P25, device.GetValue(Mod, (int)Opt.EQ_3BAND_TREB_Q));
            Assert.Equal((byte)30, device.GetValue(Mod, (int)Opt.CENTER_CH_VOL));
            Assert.Equal((byte)80, device.GetValue(Mod, (int)Opt.handsfree_vol));
            Assert.Equal((byte)90, device.GetValue(Mod, (int)Opt.output_front_chimes_vol));
            Assert.Equal((byte)100, device.GetValue(Mod, (int)Opt.output_rear_chimes_vol));
            // A reply clears the RX pending flag of its option, first and last alike.
            Assert.False(device.Get_Rx_PendingState(Mod, (int)Opt.MIN_VOL));
            Assert.False(device.Get_Rx_PendingState(Mod, (int)Opt.output_rear_chimes_vol));

            Opt[] availabilities = { Opt.MIN_VOL_ENABLED, Opt.CENTER_CH_VOL_ENABLED, Opt.chimes_enabled, Opt.Front_Chimes_En,
                Opt.Rear_Chimes_En, Opt.output_chimes_vol_enabled, Opt.voice_retain_enabled, Opt.audio_overlay_vol_enabled,
                Opt.handsfree_vol_enabled, Opt.output_chimes_adj_enabled, Opt.output_rear_chimes_vol_enabled, Opt.EQ_3BAND,
                Opt.EQ_2BAND_BASSTREB, Opt.EQ_1BAND_BASS };
            // With bytes 0xFF and 0xFC every availability flag is set, independent of the values
            // the replies carried.
            Assert.All(availabilities, a => Assert.Equal(true, device.GetValue(Mod, (int)a)));
            // The treble band offers only these four frequencies and two Q factors, not every
            // member of the enums.
            Assert.Equal(new[] { AP4Options.EqFreq.FREQ_7500HZ, AP4Options.EqFreq.FREQ_10000HZ, AP4Options.EqFreq.FREQ_12500HZ, AP4Options.EqFreq.FREQ_15000HZ },
                device.GetValue(Mod, (int)Opt.EQ_AVAIL_FREQS_TREB));
            Assert.Equal(new[] { AP4Options.EqQFactor.Q_0P75, AP4Options.EqQFactor.Q_1P25 }, device.GetValue(Mod, (int)Opt.EQ_AVAIL_Q_TREB));
        }

        [Fact]
        public void ASetStaysPendingUntilEverySetIsEchoed()
        {
            // Capability byte 0x01 brings exactly one read, command 0x02 for MIN_VOL.
            Configure(0x01, 0x00, 1);
            DeviceSends(0xAB, 0x02, 0x00, 0x01, 40);
            WaitUntil(() => !device.Get_Rx_PendingState(Mod, (int)Opt.MIN_VOL));

            // Sets go through the option one past MIN_VOL; both values are sent, the last one
            // being 50 (0x32).
            device.SetValue(Mod, (int)Opt.MIN_VOL + 1, (byte)49);
            device.SetValue(Mod, (int)Opt.MIN_VOL + 1, (byte)50);

            // Request, read and two sets make four frames; frame 3 is the second set.
            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 4);
            Assert.Equal(new byte[] { 0xAB, 0x02, 0x01, 0x01, 0x32 }, SentFrames(ApplicationPath, 5)[3]);
            Assert.True(device.Get_Tx_PendingState(Mod, (int)Opt.MIN_VOL));

            DeviceSends(0xAB, 0x02, 0x00, 0x01, 49);
            // The echo of 49 updates the stored value, yet TX stays pending because 50 was also
            // sent.
            WaitUntil(() => (byte)device.GetValue(Mod, (int)Opt.MIN_VOL) == 49);
            Assert.True(device.Get_Tx_PendingState(Mod, (int)Opt.MIN_VOL));

            DeviceSends(0xAB, 0x02, 0x00, 0x01, 50);
            // Only the echo of the last value sent clears the TX pending flag.
            WaitUntil(() => !device.Get_Tx_PendingState(Mod, (int)Opt.MIN_VOL));
            Assert.True(device.check_if_all_pending_TX_complete());
        }

        [Fact]
        public void AnOutOfRangeFrequencyIsStoredAsNoneAndStaysPending()
        {
            // Capability byte 0x80 brings four reads, among them 0x0A for the bass frequency and
            // Q.
            Configure(0x80, 0x00, 4);
            DeviceSends(0xAB, 0x0A, 0x00, 0x02, 2, 3);
            WaitUntil(() => !device.Get_Rx_PendingState(Mod, (int)Opt.EQ_3BAND_BASS_F));
            device.SetValue(Mod, (int)Opt.EQ_3BAND_BASS_F + 1, AP4Options.EqFreq.FREQ_100HZ);
            // Request, four reads and the set make six frames.
            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 6);

            // Frequency code 13 maps to no listed frequency; Q code 5 is valid.
            DeviceSends(0xAB, 0x0A, 0x00, 0x02, 13, 5);

            // The Q change shows the reply was handled before the frequency is checked.
            WaitUntil(() => AP4Options.EqQFactor.Q_1P5.Equals(device.GetValue(Mod, (int)Opt.EQ_3BAND_BASS_Q)));
            Assert.Equal(AP4Options.EqFreq.FREQ_NONE, device.GetValue(Mod, (int)Opt.EQ_3BAND_BASS_F));
            // The stored FREQ_NONE differs from the FREQ_100HZ that was sent, so the set stays
            // pending.
            Assert.True(device.Get_Tx_PendingState(Mod, (int)Opt.EQ_3BAND_BASS_F));
        }

        [Fact]
        public void AQSetBeforeTheEchoCarriesTheFrequencyJustSet()
        {
            Configure(0x80, 0x00, 4);
            DeviceSends(0xAB, 0x0A, 0x00, 0x02, 2, 3);
            WaitUntil(() => !device.Get_Rx_PendingState(Mod, (int)Opt.EQ_3BAND_BASS_F));

            // Frequency and Q share command 0x0A, so each set sends both bytes.
            device.SetValue(Mod, (int)Opt.EQ_3BAND_BASS_F + 1, AP4Options.EqFreq.FREQ_100HZ);
            device.SetValue(Mod, (int)Opt.EQ_3BAND_BASS_Q + 1, AP4Options.EqQFactor.Q_2P0);

            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 7);
            // The Q set, frame 6, carries FREQ_100HZ from the unechoed set rather than the
            // device's code 2.
            Assert.Equal(new byte[] { 0xAB, 0x0A, 0x01, 0x02, (byte)AP4Options.EqFreq.FREQ_100HZ, (byte)AP4Options.EqQFactor.Q_2P0 },
                SentFrames(ApplicationPath, 6)[6]);
        }

        [Fact]
        public void ADisconnectRemovesTheModuleAndABootloaderBringsNone()
        {
            Connect(ApplicationPath);
            Assert.True(device.isModuleAvailable(Mod));
            // Wait for the request so the connection is fully up before unplugging.
            WaitUntil(() => USBDriver.SentToDevice(ApplicationPath).Count == 1);

            USBDriver.UnplugAll();
            // Unplugging alone changes nothing; the module goes only once the connection list is
            // rechecked.
            UsbComm.CheckForConnectionFromList();
            Assert.False(device.isModuleAvailable(Mod));

            // A bootloader-mode connection does not bring the AP4 options module back.
            Connect(BootloaderPath);
            Assert.False(device.isModuleAvailable(Mod));
        }
    }
}
