/*
 * Finds HID interfaces whose device path contains a vendor&product text pair, opens one, and
 * exchanges 64-byte command frames with it. The scans share one sequence on a USBDriver: prepare
 * the HID class and device set, then for each index enumerate the interface, query its detail
 * twice to size and fetch DevicePathName, and test that path. A connecting detectDevice call
 * leaves the open handle in the instance's driver, which writeData, readData, getSerialNumber and
 * forceDisconnect then use. The deviceState flag ties these together: detectDevice sets it,
 * forceDisconnect clears it, and writeData sends only while it is true.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace USB
{
    class USBHID
    {
        /// <summary>
        /// Size of one command frame; sendRecieveHID builds each outgoing frame at this length and
        /// asks readData for this many bytes.
        /// </summary>
        private const int MAX_PKT_SZ = 64;
        /// <summary>
        /// One byte larger than MAX_PKT_SZ because writeData puts a zero report id in front of each
        /// 64-byte chunk it sends.
        /// </summary>
        private const int TX_MAX_PKT_SZ = 65;
        /// <summary>
        /// Payload room left in a 64-byte frame after the command byte and the length byte, so 62;
        /// a sent frame's length byte is capped at this value.
        /// </summary>
        public const int MAX_DATA_SZ = MAX_PKT_SZ - 2;

        /// <summary>
        /// Enumeration index of the selected interface; the scans set it and pass it back to
        /// enumeration to re-select the device before opening it.
        /// </summary>
        public int deviceNumber;
        /// <summary>
        /// Text between the second and third '&amp;' of the device path; only detectDevice(int)
        /// fills it.
        /// </summary>
        public string uid;
        private string vendorID;
        private string productID;
        /// <summary>
        /// Set by each detectDevice overload and cleared by forceDisconnect; writeData sends only
        /// while it is true.
        /// </summary>
        private bool deviceState;
        private string devicePath;
        /// <summary>
        /// Driver owned by this instance; the handle it opens is the one that reads, writes and
        /// serial queries use afterward.
        /// </summary>
        private USBDriver usbDriver;
        private static int METHOD_BUFFERED = 0;
        private static int FILE_ANY_ACCESS = 0;
        private static int FILE_DEVICE_HAL = 0x00000101;
        private const int ERROR_NOT_SUPPORTED = 0x32;
        private const int ERROR_INSUFFICIENT_BUFFER = 0x7a;

        /// <summary>
        /// Only stores the IDs and runs no scan, so call detectDevice() before writing.
        /// </summary>
        public USBHID(string VID, string PID)
        {
            vendorID = VID;
            productID = PID;
            usbDriver = new USBDriver();
        }

        /// <summary>
        /// Scans at once for a VID/PID device whose serial contains the given text; a constructor
        /// cannot return the result, so read it with getConnectionState.
        /// </summary>
        public USBHID(string VID, string PID, string serial)
        {
            vendorID = VID;
            productID = PID;
            usbDriver = new USBDriver();
            detectDevice(VID, PID, serial);
        }

        /// <summary>
        /// Opens the interface at the given enumeration index directly, as detectDevice(int) does.
        /// </summary>
        public USBHID(string VID, string PID, int deviceNumber)
        {
            vendorID = VID;
            productID = PID;
            usbDriver = new USBDriver();
            detectDevice(deviceNumber);
        }

        /// <summary>
        /// Static scan with its own driver that opens no device; returns how many interface paths
        /// contain vid&amp;pid and, when the lists are given, appends each match's index and uid.
        /// Either list may be null to skip it.
        /// </summary>
        public static int getDeviceList(string vid, string pid, List<int> deviceList, List<string> deviceUid)
        {
            int cnt = 0;
            USBDriver usbDriver = new USBDriver();

            usbDriver.CT_HidGuid();
            usbDriver.CT_SetupDiGetClassDevs();

            int rslt = -1;
            int deviceNumber = 0;
            int bufferSize, bufferSizeReq;
            bufferSizeReq = 0;


            // The loop ends only after enumeration returns 0, and that final index still goes
            // through the detail calls and path test below.
            while (rslt != 0)
            {
                rslt = usbDriver.CT_SetupDiEnumDeviceInterfaces(deviceNumber);

                /* call with 0-length detail to get required length (returned in reqLength) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, 0);


                bufferSize = bufferSizeReq;

                /* call with required length (as returned by above call) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                string search = vid+"&"+pid;

                // Because the test is IndexOf > 0, a match counts only when the text appears after
                // the first character of the path; the comparison is case-sensitive.
                if (usbDriver.DevicePathName.IndexOf(search) > 0)
                {
                    if (deviceList != null)
                        deviceList.Add(deviceNumber);

                    if (deviceUid != null)
                    {
                        // Takes the text between the second and third '&': for a path "a&b&c&d"
                        // the second '&' is at 3, so idx1 is 4, the third is at 5, and the uid is
                        // "c". With no third '&', idx2 is -1 and Substring throws.
                        int idx1 = usbDriver.DevicePathName.IndexOf('&', usbDriver.DevicePathName.IndexOf('&') + 1) + 1;
                        int idx2 = usbDriver.DevicePathName.IndexOf('&', idx1);
                        deviceUid.Add(usbDriver.DevicePathName.Substring(idx1, idx2 - idx1));
                    }

                    cnt++;

                }

                deviceNumber++;

            }

            usbDriver = null;

            return cnt;

        }

        /// <summary>
        /// Clears both lists, then briefly opens each match to read its serial. Afterwards
        /// deviceNumber and devicePath hold the last match. Returns the number of matches. The
        /// count uses its own driver, so the handle of a device connected here stays open.
        /// </summary>
        public int detectNumberOfDevices(string VID, string PID, List<string> serialList, List<int> deviceNumberList)
        {
            USBDriver usbDriver = new USBDriver();
            // Reset so that, when nothing matches, deviceNumber ends as 0 and devicePath as empty.
            deviceNumber = 0;
            devicePath = string.Empty;
            usbDriver.CT_HidGuid();
            usbDriver.CT_SetupDiGetClassDevs();

            int rslt = -1;
            int cnt = 0;
            int deviceIdx = 0;
            int bufferSize, bufferSizeReq;
            bufferSizeReq = 0;

            // Clearing the lists first makes the return value count only this scan; at the end
            // serialList.Count equals cnt.
            serialList.Clear();
            deviceNumberList.Clear();

            while (rslt != 0)
            {
                rslt = usbDriver.CT_SetupDiEnumDeviceInterfaces(deviceIdx);

                /* call with 0-length detail to get required length (returned in reqLength) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, 0);


                bufferSize = bufferSizeReq;

                /* call with required length (as returned by above call) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                string search = VID + "&" + PID;

                if (usbDriver.DevicePathName.IndexOf(search) > 0)
                {
                    cnt++;
                    this.deviceNumber = deviceIdx;
                    this.devicePath = usbDriver.DevicePathName;
                    // Re-enumerates the matched index so the driver's current interface is this
                    // device again before its saved path is opened.
                    usbDriver.CT_SetupDiEnumDeviceInterfaces(this.deviceNumber);

                    bufferSize = 0;
                    bufferSizeReq = 0;
                    usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, bufferSize);

                    usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                    /* open a Handle to the device */
                    usbDriver.CT_CreateFile(this.devicePath);
                    // 126-byte unmanaged buffer; the leading zero character makes it read back as
                    // an empty string if the query writes nothing, and it is freed right after the
                    // string is copied out.
                    nint serialNumber = Marshal.AllocHGlobal(0x7E);
                    Marshal.WriteInt16(serialNumber, 0);
                    usbDriver.CT__HidD_GetSerialNumberString(usbDriver.HidHandle, serialNumber, 0x7e);
                    string sn = Marshal.PtrToStringAuto(serialNumber);
                    Marshal.FreeHGlobal(serialNumber);
                    serialList.Add(sn);
                    deviceNumberList.Add(deviceIdx);
                    // Each probe handle is closed before moving to the next index, so this loop
                    // leaves none of its own handles open.
                    usbDriver.CT_CloseHandle(usbDriver.HidHandle);
                }

                deviceIdx++;

            }
            return serialList.Count;

        }

        /// <summary>
        /// Opens the interface at deviceNumber without any VID/PID test and fills uid from its
        /// path. It returns true every time, because the flag is set without checking what
        /// CT_CreateFile did. Any earlier handle is closed first.
        /// </summary>
        public bool detectDevice(int deviceNumber)
        {
            forceDisconnect();
            devicePath = string.Empty;
            usbDriver.CT_HidGuid();
            usbDriver.CT_SetupDiGetClassDevs();

            int bufferSize, bufferSizeReq;
            bufferSizeReq = 0;

            usbDriver.CT_SetupDiEnumDeviceInterfaces(deviceNumber);

            /* call with 0-length detail to get required length (returned in reqLength) */
            usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, 0);


            bufferSize = bufferSizeReq;

            /* call with required length (as returned by above call) */
            usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

            this.deviceNumber = deviceNumber;
            devicePath = usbDriver.DevicePathName;
            usbDriver.CT_SetupDiEnumDeviceInterfaces(this.deviceNumber);

            bufferSize = 0;
            bufferSizeReq = 0;
            usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, bufferSize);

            usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

            /* open a Handle to the device */
            usbDriver.CT_CreateFile(devicePath);

            int idx1 = devicePath.IndexOf('&', devicePath.IndexOf('&') + 1) + 1;
            int idx2 = devicePath.IndexOf('&', idx1);

            uid = devicePath.Substring(idx1, idx2 - idx1);

            setConnectionState(true);
            return deviceState;
        }

        /// <summary>
        /// Queries through the handle left open by a detectDevice call, so call it only while
        /// connected; the buffer is handled the same way as in the scans.
        /// </summary>
        public string getSerialNumber()
        {
            nint serialNumber = Marshal.AllocHGlobal(0x7E);
            Marshal.WriteInt16(serialNumber, 0);
            usbDriver.CT__HidD_GetSerialNumberString(usbDriver.HidHandle, serialNumber, 0x7e);
            String sn = Marshal.PtrToStringAuto(serialNumber);
            Marshal.FreeHGlobal(serialNumber);
            return sn;
        }

        /// <summary>
        /// Opens each VID/PID match in turn and keeps the first whose serial contains serial as a
        /// substring, so "12" also matches "A123"; the other handles are closed. With no hit the
        /// flag is false, but deviceNumber and devicePath still name the last VID/PID match.
        /// </summary>
        public bool detectDevice(string VID, string PID, string serial)
        {
            forceDisconnect();
            bool deviceExists = false;
            deviceNumber = 0;
            devicePath = string.Empty;
            usbDriver.CT_HidGuid();
            usbDriver.CT_SetupDiGetClassDevs();

            int rslt = -1;
            int deviceIdx = 0;
            int bufferSize, bufferSizeReq;
            bufferSizeReq = 0;

            while (rslt != 0)
            {
                rslt = usbDriver.CT_SetupDiEnumDeviceInterfaces(deviceIdx);

                /* call with 0-length detail to get required length (returned in reqLength) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, 0);


                bufferSize = bufferSizeReq;

                /* call with required length (as returned by above call) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                string deviceString = VID + "&" + PID;

                if (usbDriver.DevicePathName.IndexOf(deviceString) > 0)
                {
                    this.deviceNumber = deviceIdx;
                    this.devicePath = usbDriver.DevicePathName;
                    usbDriver.CT_SetupDiEnumDeviceInterfaces(this.deviceNumber);

                    bufferSize = 0;
                    bufferSizeReq = 0;
                    usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, bufferSize);

                    usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                    /* open a Handle to the device */
                    usbDriver.CT_CreateFile(this.devicePath);
                    nint serialNumber = Marshal.AllocHGlobal(0x7E);
                    Marshal.WriteInt16(serialNumber, 0);
                    usbDriver.CT__HidD_GetSerialNumberString(usbDriver.HidHandle, serialNumber, 0x7e);
                    String sn = Marshal.PtrToStringAuto(serialNumber);
                    Marshal.FreeHGlobal(serialNumber);
                    if (sn.Contains(serial))
                    {
                        // Breaking here skips the close below, so this handle stays open as the
                        // connection.
                        deviceExists = true;
                        break;
                    }
                    else
                    {
                        usbDriver.CT_CloseHandle(usbDriver.HidHandle);
                    }
                }

                deviceIdx++;

            }

            setConnectionState(deviceExists);

            return deviceState;
        }

        /// <summary>
        /// Connects to the first interface whose path contains the constructor's
        /// vendorID&amp;productID; no serial is compared.
        /// </summary>
        public bool detectDevice()
        {
            forceDisconnect();
            deviceNumber = 0;
            devicePath = string.Empty;
            usbDriver.CT_HidGuid();
            usbDriver.CT_SetupDiGetClassDevs();
            bool deviceExists = false;
            int rslt = -1;
            int deviceIdx = 0;
            int bufferSize, bufferSizeReq;
            bufferSizeReq = 0;


            while (rslt != 0)
            {
                rslt = usbDriver.CT_SetupDiEnumDeviceInterfaces(deviceIdx);

                /* call with 0-length detail to get required length (returned in reqLength) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, 0);


                bufferSize = bufferSizeReq;

                /* call with required length (as returned by above call) */
                usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                string search = vendorID + "&" + productID;

                if (usbDriver.DevicePathName.IndexOf(search) > 0)
                {
                    this.deviceNumber = deviceIdx;
                    this.devicePath = usbDriver.DevicePathName;
                    deviceExists = true;
                    usbDriver.CT_SetupDiEnumDeviceInterfaces(this.deviceNumber);

                    bufferSize = 0;
                    bufferSizeReq = 0;
                    usbDriver.CT_SetupDiGetDeviceInterfaceDetail(ref bufferSizeReq, bufferSize);

                    usbDriver.CT_SetupDiGetDeviceInterfaceDetailx(ref bufferSizeReq, bufferSize);

                    /* open a Handle to the device */
                    usbDriver.CT_CreateFile(this.devicePath);

                    nint serialNumber = Marshal.AllocHGlobal(0x7E);
                    Marshal.WriteInt16(serialNumber, 0);
                    usbDriver.CT__HidD_GetSerialNumberString(usbDriver.HidHandle, serialNumber, 0x7e);
                    String sn = Marshal.PtrToStringAuto(serialNumber);
                    Marshal.FreeHGlobal(serialNumber);
                    break;
                }

                deviceIdx++;

            }
            setConnectionState(deviceExists);

            return deviceState;
        }

        /// <summary>
        /// Closes the connected handle and clears the flag, which makes writeData refuse to send.
        /// </summary>
        public void forceDisconnect() { 
            // Closing only while connected keeps a repeat call from closing the same handle twice.
            // Each detectDevice overload calls this first, so any earlier handle is released
            // before the rescan.
            if (deviceState)
                usbDriver.CT_CloseHandle(usbDriver.HidHandle);
            setConnectionState(false);
        }

        private void setConnectionState(bool state)
        {
            deviceState = state;
        }

        public bool getConnectionState()
        {
            return deviceState;
        }

        /// <summary>
        /// Splits the data into 65-byte reports: byte 0 is zero, bytes 1-64 carry the next 64 data
        /// bytes, and the tail is zero-padded. A 100-byte array goes out as two writes, the second
        /// with 36 data bytes and 28 zeros. Returns the result of the last write only; an empty
        /// array sends nothing and returns false.
        /// </summary>
        public bool writeData(byte[] bDataToWrite)
        {
            bool rslt = false;
            if (getConnectionState())
            {
                try
                {
                    int bSize = TX_MAX_PKT_SZ;
                    int i = 0;
                    while (i < bDataToWrite.Length)
                    {
                        byte[] usbPkt = new byte[bSize];
                        usbPkt[0] = 0; // unused report id
                        for (int pktidx = 1; pktidx < usbPkt.Length; pktidx++)
                        {
                            if (i < bDataToWrite.Length)
                            {
                                usbPkt[pktidx] = bDataToWrite[i];
                                i++;
                            }
                            else
                            {
                                usbPkt[pktidx] = 0;
                            }
                        }
                        int numberOfBytesWritten = 0;
                        rslt = usbDriver.CT_WriteFile(usbDriver.HidHandle, ref usbPkt[0], usbPkt.Length, ref numberOfBytesWritten, 0) != 0;
                    }
                }
                catch (AccessViolationException e)
                {
                    Console.WriteLine("AccessViolationException", e);
                    rslt = false;
                }
            }
            else
            {
                Console.WriteLine("Not connected");
                rslt = false;
            }
            return rslt;
        }

        /// <summary>
        /// Returns whatever the driver read for the requested length; sendRecieveHID treats a null
        /// result as a failed read.
        /// </summary>
        public byte[] readData(int length)
        {
            return usbDriver.CT_ReadFile(length);
        }

        /// <summary>
        /// Sends one 64-byte frame [cmd, length, data...] when sendCmd is nonzero. If that write
        /// succeeded and recLength is positive, it reads a frame and copies the payload into
        /// recData. Returns 1 on success and -1 otherwise; sendCmd 0 skips both steps and gives -1,
        /// and recLength 0 returns 1 after a good write.
        /// </summary>
        public int sendRecieveHID(byte sendCmd, byte[] sendData, UInt16 sendLength, byte recCmd, byte[] recData, UInt16 recLength)
        {

            bool rslt = false;

            byte[] hostPkt = Enumerable.Repeat((byte)0, MAX_PKT_SZ).ToArray();

            // Send
            if (sendCmd != 0)
            {
                hostPkt[0] = sendCmd;
                // Example: sendLength 10 gives hostPkt[1] = 10, data in hostPkt[2..11] and zeros
                // up to index 63.
                hostPkt[1] = sendLength > MAX_DATA_SZ ? (byte)MAX_DATA_SZ : (byte)sendLength;

                //Send Data
                if (sendLength > 0)
                {
                    Array.Copy(sendData, 0, hostPkt, 2, sendLength);
                }

                //write
                rslt = this.writeData(hostPkt);
            }

            //receive
            if ((recLength > 0) & (rslt))
            {
                rslt = false;
                hostPkt = readData(MAX_PKT_SZ);
                if (hostPkt != null)
                {
                    // The reply is read one byte further in than the sent frame: command at index
                    // 1, length at 2, payload from 3. The length must equal recLength exactly, and
                    // recData needs room for recLength bytes.
                    if ((hostPkt[2] == recLength) & (hostPkt[1] == recCmd))
                    {
                        Array.Copy(hostPkt, 3, recData, 0, recLength);
                        rslt = true;
                    }
                    else
                    {
                        // Both messages print on any mismatch, whichever field differed.
                        Console.WriteLine("cmd mismatch exp {0} rec {1}", recCmd, hostPkt[1]);
                        rslt = false;
                        Console.WriteLine("length mismatch exp {0} rec {1}", recLength, hostPkt[2]);
                        rslt = false;
                    }
                }
                else
                {
                    Console.WriteLine("Null read");
                    rslt = false;
                }
            }
            if (!rslt)
                return -1;
            return 1;
        }
    }
}
