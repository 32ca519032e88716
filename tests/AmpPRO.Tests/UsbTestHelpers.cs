using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using USB;
using Xunit;

namespace AmpPRO.Tests
{
    /// <summary>
    /// UsbComm is static, so the tests that plug devices in run one at a time.
    /// </summary>
    [CollectionDefinition("UsbComm")]
    public class UsbCommCollection
    {
    }

    /// <summary>
    /// Device paths in the form Windows gives HID interfaces, and a recorder of UsbComm's events.
    /// Disposing unplugs everything and lets UsbComm see it.
    /// </summary>
    public abstract class UsbTestBase : IDisposable
    {
        public const string ApplicationPath = @"\\?\hid#vid_04d8&pid_010b#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        public const string BootloaderPath = @"\\?\hid#vid_04d8&pid_0106#7&5e6f7a8b&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";

        private readonly List<(byte Type, byte[] Data)> events = new List<(byte, byte[])>();

        protected UsbTestBase()
        {
            UsbComm.AddDelegate(Record);
        }

        private void Record(byte type, byte[] inData)
        {
            lock (events)
            {
                events.Add((type, inData));
            }
        }

        /// <summary>
        /// Each event as its type and data in hex, such as "0:01".
        /// </summary>
        protected List<string> Events
        {
            get
            {
                lock (events)
                {
                    return events.Select(e => e.Type + ":" + Convert.ToHexString(e.Data)).ToList();
                }
            }
        }

        protected static void Connect(string path)
        {
            USBDriver.PlugIn(path);
            UsbComm.CheckForConnectionFromList();
        }

        protected static void WaitUntil(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// The reports the device was sent, without the report id and its zero padding cut to the
        /// frame's length.
        /// </summary>
        protected static List<byte[]> SentFrames(string path, int length)
        {
            return USBDriver.SentToDevice(path).Select(r => r.Skip(1).Take(length).ToArray()).ToList();
        }

        public virtual void Dispose()
        {
            UsbComm.RemoveDelegate(Record);
            USBDriver.UnplugAll();
            UsbComm.CheckForConnectionFromList();
        }
    }
}
