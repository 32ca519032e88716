using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace USB
{
    /// <summary>
    /// One connection to one supported device at a time. Handlers get connection events (type 0,
    /// inData[0] 1 for connected and 0 for disconnected) on the thread that called
    /// CheckForConnectionFromList, and the device's reports (type 1, without the report id) on the
    /// connection's reading thread. Send queues data for a sending thread that writes it in order.
    /// </summary>
    public class UsbComm
    {
        public delegate void UsbUpdate(byte type, byte[] inData);

        public enum DeviceMode { APPLICATION, BOOTLOADER, SWAP_BIT_APPLICATION, SWAP_BIT_BOOTLOADER }

        /// <summary>
        /// The supported devices, searched in this order. VID and PID are the lower-case text
        /// that Windows HID paths hold.
        /// </summary>
        private static readonly (string Vid, string Pid, DeviceMode Mode)[] SupportedDevices =
        {
            ("vid_04d8", "pid_010b", DeviceMode.APPLICATION),
            ("vid_04d8", "pid_0106", DeviceMode.BOOTLOADER),
            ("vid_04d8", "pid_0210", DeviceMode.SWAP_BIT_APPLICATION),
            ("vid_04d8", "pid_0212", DeviceMode.SWAP_BIT_BOOTLOADER),
            ("vid_04d8", "pid_0211", DeviceMode.BOOTLOADER),
            ("vid_04d8", "pid_020b", DeviceMode.BOOTLOADER),
        };

        /// <summary>
        /// One input report: the report id, then 64 bytes.
        /// </summary>
        private const int REPORT_LENGTH = 65;
        private const int SLOW_TX_PAUSE_MS = 20;
        private const int FAST_TX_PAUSE_MS = 2;

        private static readonly object HandlersLock = new object();
        private static UsbUpdate Handlers;

        private static volatile USBHID Connection;
        private static volatile bool Reading;
        private static int ConnectedEntry = -1;
        private static string ConnectedUid = "";
        private static volatile string ConnectedPid = "";
        private static volatile DeviceMode Mode;

        private static readonly BlockingCollection<byte[]> Outgoing = new BlockingCollection<byte[]>();
        private static volatile int TxPauseMs = SLOW_TX_PAUSE_MS;

        static UsbComm()
        {
            new Thread(SendQueued) { IsBackground = true, Name = "UsbComm sender" }.Start();
        }

        public UsbComm(UsbUpdate update)
        {
            AddDelegate(update);
        }

        public static void AddDelegate(UsbUpdate update)
        {
            lock (HandlersLock)
            {
                Handlers += update;
            }
        }

        public static void RemoveDelegate(UsbUpdate update)
        {
            lock (HandlersLock)
            {
                Handlers -= update;
            }
        }

        public static bool IsConnected()
        {
            return Connection != null;
        }

        public static DeviceMode GetDeviceMode()
        {
            return Mode;
        }

        /// <summary>
        /// The PID of the connected device in the "pid_0211" form.
        /// </summary>
        public static string GetConnectedPid()
        {
            return ConnectedPid;
        }

        /// <summary>
        /// Connects to the first supported device that is plugged in. A device other than the one
        /// connected now, or one whose reading has failed, ends the old connection first. Devices
        /// are told apart by their uid, which stays when other HID devices come and go.
        /// </summary>
        public static void CheckForConnectionFromList()
        {
            for (int entry = 0; entry < SupportedDevices.Length; entry++)
            {
                var device = SupportedDevices[entry];
                List<string> deviceUids = new List<string>();
                if (USBHID.getDeviceList(device.Vid, device.Pid, null, deviceUids) == 0)
                {
                    continue;
                }

                if (Connection != null && Reading && ConnectedEntry == entry && ConnectedUid == deviceUids[0])
                {
                    return;
                }
                EndConnection();

                USBHID hid = new USBHID(device.Vid, device.Pid);
                if (!hid.detectDevice())
                {
                    return;
                }
                Mode = device.Mode;
                ConnectedPid = device.Pid;
                ConnectedEntry = entry;
                ConnectedUid = deviceUids[0];
                Reading = true;
                Connection = hid;
                new Thread(() => ReadReports(hid)) { IsBackground = true, Name = "UsbComm reader" }.Start();
                Notify(0, new byte[] { 1 });
                return;
            }

            EndConnection();
        }

        /// <summary>
        /// Queues data to be written to the connected device. Data queued while nothing is
        /// connected is dropped when its turn comes.
        /// </summary>
        public static void Send(byte[] data)
        {
            Outgoing.Add(data);
        }

        /// <summary>
        /// Shortens the pause between writes, for flashing.
        /// </summary>
        public static void ChangeToFastAsyncTx_speed()
        {
            TxPauseMs = FAST_TX_PAUSE_MS;
        }

        public static void ChangeToSlowAsyncTx_speed()
        {
            TxPauseMs = SLOW_TX_PAUSE_MS;
        }

        private static void EndConnection()
        {
            USBHID hid = Connection;
            if (hid == null)
            {
                return;
            }
            Connection = null;
            Reading = false;
            ConnectedPid = "";
            hid.forceDisconnect();
            Notify(0, new byte[] { 0 });
        }

        private static void Notify(byte type, byte[] inData)
        {
            UsbUpdate handlers;
            lock (HandlersLock)
            {
                handlers = Handlers;
            }
            handlers?.Invoke(type, inData);
        }

        /// <summary>
        /// Hands each report of this connection to the handlers until the connection ends or a
        /// read fails.
        /// </summary>
        private static void ReadReports(USBHID hid)
        {
            while (Connection == hid)
            {
                byte[] report = hid.readData(REPORT_LENGTH);
                if (report == null || Connection != hid)
                {
                    break;
                }
                if (report.Length > 1)
                {
                    byte[] inData = new byte[report.Length - 1];
                    Array.Copy(report, 1, inData, 0, inData.Length);
                    Notify(1, inData);
                }
            }

            if (Connection == hid)
            {
                Reading = false;
            }
        }

        private static void SendQueued()
        {
            foreach (byte[] data in Outgoing.GetConsumingEnumerable())
            {
                USBHID hid = Connection;
                if (hid != null)
                {
                    hid.writeData(data);
                }
                Thread.Sleep(TxPauseMs);
            }
        }
    }
}
