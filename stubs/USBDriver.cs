// STAND-IN, for the tests on Linux: Windows' HID layer (hid.dll, setupapi.dll, kernel32.dll)
// and the amplifier behind it. The program itself uses src/USB/USBDriver.cs. It has the same
// members, plus the device's end that a test drives: which device paths are plugged in, the
// input reports that the device sends and the output reports that it was sent. It answers
// nothing by itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace USB
{
    class USBDriver
    {
        private class Device
        {
            public string Path;
            public BlockingCollection<byte[]> ToHost = new BlockingCollection<byte[]>();
            public List<byte[]> FromHost = new List<byte[]>();
            public CancellationTokenSource Unplugged = new CancellationTokenSource();
        }

        private static readonly object DevicesLock = new object();
        private static readonly List<Device> Plugged = new List<Device>();
        private static readonly Dictionary<nint, Device> OpenHandles = new Dictionary<nint, Device>();
        private static nint LastHandle;

        // The device's end, driven by a test.

        public static void PlugIn(string path)
        {
            lock (DevicesLock)
            {
                Plugged.Add(new Device { Path = path });
            }
        }

        /// <summary>
        /// Unplugs this device; reads waiting on it fail.
        /// </summary>
        public static void Unplug(string path)
        {
            lock (DevicesLock)
            {
                Device device = Plugged.Single(d => d.Path == path);
                device.Unplugged.Cancel();
                Plugged.Remove(device);
            }
        }

        /// <summary>
        /// Unplugs every device; reads waiting on them fail.
        /// </summary>
        public static void UnplugAll()
        {
            lock (DevicesLock)
            {
                foreach (Device device in Plugged)
                {
                    device.Unplugged.Cancel();
                }
                Plugged.Clear();
            }
        }

        /// <summary>
        /// The device sends one input report, report id first.
        /// </summary>
        public static void DeviceSends(string path, params byte[] report)
        {
            Find(path).ToHost.Add(report);
        }

        /// <summary>
        /// The output reports the device was sent, in order.
        /// </summary>
        public static List<byte[]> SentToDevice(string path)
        {
            Device device = Find(path);
            lock (device.FromHost)
            {
                return device.FromHost.ToList();
            }
        }

        private static Device Find(string path)
        {
            lock (DevicesLock)
            {
                return Plugged.Single(d => d.Path == path);
            }
        }

        // The host's end, as the Windows HID layer.

        private List<Device> deviceList = new List<Device>();
        private int selected = -1;

        public string DevicePathName = "";
        public nint HidHandle = -1;

        public void CT_HidGuid()
        {
        }

        public void CT_SetupDiGetClassDevs()
        {
            lock (DevicesLock)
            {
                deviceList = Plugged.ToList();
            }
        }

        public int CT_SetupDiEnumDeviceInterfaces(int memberIndex)
        {
            selected = memberIndex < deviceList.Count ? memberIndex : -1;
            return selected >= 0 ? 1 : 0;
        }

        public int CT_SetupDiGetDeviceInterfaceDetail(ref int requiredSize, int deviceInterfaceDetailDataSize)
        {
            if (selected < 0)
            {
                return 0;
            }
            requiredSize = 4 + 2 * (deviceList[selected].Path.Length + 1);
            return 0;
        }

        public int CT_SetupDiGetDeviceInterfaceDetailx(ref int requiredSize, int deviceInterfaceDetailDataSize)
        {
            DevicePathName = "";
            if (selected < 0 || deviceInterfaceDetailDataSize < 4 + 2 * (deviceList[selected].Path.Length + 1))
            {
                return 0;
            }
            DevicePathName = deviceList[selected].Path;
            return 1;
        }

        public void CT_CreateFile(string DeviceName)
        {
            lock (DevicesLock)
            {
                Device device = Plugged.FirstOrDefault(d => d.Path == DeviceName);
                HidHandle = -1;
                if (device != null)
                {
                    HidHandle = ++LastHandle;
                    OpenHandles[HidHandle] = device;
                }
            }
        }

        public int CT__HidD_GetSerialNumberString(nint HidDeviceObject, nint Buffer, int BufferLength)
        {
            return 0;
        }

        public int CT_CloseHandle(nint hObject)
        {
            lock (DevicesLock)
            {
                return OpenHandles.Remove(hObject) ? 1 : 0;
            }
        }

        public int CT_WriteFile(nint hFile, ref byte lpBuffer, int nNumberOfBytesToWrite, ref int lpNumberOfBytesWritten, int lpOverlapped)
        {
            Device device = OpenDevice(hFile);
            if (device == null)
            {
                return 0;
            }
            lock (device.FromHost)
            {
                device.FromHost.Add(MemoryMarshal.CreateReadOnlySpan(ref lpBuffer, nNumberOfBytesToWrite).ToArray());
            }
            lpNumberOfBytesWritten = nNumberOfBytesToWrite;
            return 1;
        }

        public byte[] CT_ReadFile(int length)
        {
            Device device = OpenDevice(HidHandle);
            try
            {
                return device?.ToHost.Take(device.Unplugged.Token);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// The device behind an open handle, or null once it is unplugged.
        /// </summary>
        private static Device OpenDevice(nint handle)
        {
            lock (DevicesLock)
            {
                return OpenHandles.TryGetValue(handle, out Device device) && !device.Unplugged.IsCancellationRequested ? device : null;
            }
        }
    }
}
