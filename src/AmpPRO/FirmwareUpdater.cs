/*
 * Updates a USB-connected device's firmware from a file, on a background worker. UpdateFirmware
 * builds an updater, chooses the path from the connected product id: raw signed-image chunks or
 * marker-delimited lines. The worker validates the file, asks the user to confirm, erases the
 * chip, streams the data and then switches the device back to its application. Each request clears
 * an ack byte to 0xFF and resets an AutoResetEvent, then blocks on that event. ReceiveData runs on
 * the USB receive side, stores the device's status byte and sets the matching event. Progress and
 * the final CompleteStatus reach the caller through the UpdateStatus delegate.
 */
using System;

using System.Text;
using System.Threading;
using System.Windows;

using System.ComponentModel;
using System.IO;
using USBCommands;

namespace AmpPRO
{
    /// <summary>
    /// Update the main application MCU FLASH with HEX file.
    /// 
    /// Usage: Call UpdateFirmware() to start the process.
    /// 
    /// </summary>
    class FirmwareUpdater
    {
        /// <summary>
        /// Message ids for the swap-bit protocol; each request id is even and its reply is the next
        /// odd id. ReceiveData ignores any id below 240 (0xF0), so only this range and the other
        /// shown command sets that reach it are parsed.
        /// </summary>
        private enum UsbCommands
        {
            USB_MSG_RSVD = 0,
            USB_MSG_UNKNOWN_DEVICE_HDR = 1,
            USB_MSG_ERASE_CHIP = 0xF0,      ///< Message to erase the device
            USB_MSG_ERASE_CHIP_REPLY = 0xF1,      ///< Reply to erase the device message
            USB_MSG_DATA_FLASH = 0xF2,      ///< Message with flash data
            USB_MSG_DATA_FLASH_REPLY = 0xF3,      ///< Reply to flash data
            USB_MSG_SWITCH_APP = 0xF4,      ///< Message to switch between the bootloader / application
            USB_MSG_SWITCH_APP_REPLY = 0xF5,      ///< Reply to switch app message
            USB_MSG_DECRYPT_FILE_INFO = 0xF6,      ///< Message to get the decrypted file info
            USB_MSG_DECRYPT_FILE_INFO_REPLY = 0xF7,      ///< Reply with the decrypted file info
        };

        /// <summary>
        /// Kind of report passed to UpdateStatus: Progress carries a percentage from 0 to 100,
        /// FlashComplete carries a CompleteStatus cast to int.
        /// </summary>
        public enum StatusType
        {
            Progress,
            FlashComplete
        }

        /// <summary>
        /// Final outcome of a worker run; it is set as the worker's Result and forwarded by
        /// FlashCompleted.
        /// </summary>
        public enum CompleteStatus
        {
            NoError,
            InvalidFilePath,
            InvalidTarget,
            FailedChipErase,
            FailedFlashDownload,
            FailedSwitchApp,
            UserCanceled
        }

        /// <summary>
        /// Status callback; val is a percentage for Progress or a CompleteStatus value for
        /// FlashComplete.
        /// </summary>
        public delegate void UpdateStatus(StatusType type, int val);

        /// <summary>
        /// Set by the receive handlers when the matching reply or reconnect arrives, and waited on
        /// by the worker thread; each sender resets its event first so an old signal cannot satisfy
        /// a new wait.
        /// </summary>
        private EventWaitHandle EraseFlashAckSignal = new AutoResetEvent(false);
        private EventWaitHandle FlashDataAckSignal = new AutoResetEvent(false);
        private EventWaitHandle SwitchAppAckSignal = new AutoResetEvent(false);
        private EventWaitHandle ReconnectSignal = new AutoResetEvent(false);

        /// <summary>
        /// Polled by ValidateFileOld; the parsers set it after filling DecryptInfo.
        /// </summary>
        private bool FileInfo = false; // True if we receive a file info message
        /// <summary>
        /// Copy of the reply payload whose length comes from byte 1 of the decrypt-info reply.
        /// </summary>
        private byte[] DecryptInfo;

        /// <summary>
        /// Status bytes copied from byte 2 of each reply; 0 means success, and 0xFF is loaded
        /// before every send so a wait that times out reports 0xFF, which callers treat as failure.
        /// </summary>
        private byte EraseChipAck = 0xFF;
        private byte FlashDataAck = 0xFF;
        private byte SwitchAppAck = 0xFF;

        private string UpdateFilePath = "";
        private string UpdateDeviceName = "";
        private string CurrentVersion = "";

        private UpdateStatus UpdateStatusFunc;

        /// <summary>
        /// Holds the most recent updater; each UpdateFirmware call replaces it.
        /// </summary>
        private static FirmwareUpdater Updater;

        /// <summary>
        /// Switches the USB link to its fast transmit speed and registers ReceiveData, so replies
        /// start reaching this instance before any request is sent.
        /// </summary>
        public FirmwareUpdater(string devName, string filePath, UpdateStatus del, string version)
        {
            CurrentVersion = version;
            UpdateStatusFunc = del;
            UpdateFilePath = filePath;
            UpdateDeviceName = devName;
            USB.UsbComm.ChangeToFastAsyncTx_speed();

            USB.UsbComm.AddDelegate(ReceiveData);
        }

        ~FirmwareUpdater()
        {
            USB.UsbComm.RemoveDelegate(ReceiveData);
        }

        /// <summary>
        /// type 0 is a connect event whose first byte is nonzero when the device has connected;
        /// type 1 is data whose first byte is the message id.
        /// </summary>
        private void ReceiveData(byte type, byte[] inData)
        {
            switch (type)
            {
                case 0: // connect event
                    if(inData[0] > 0)
                    {
                        this.ReconnectSignal.Set();
                    }
                    break;
				case 1: // data event
                    {
                        // Ids below 240 (0xF0) belong to other protocols and are dropped here.
                        if( inData[0] < 240)
                        {
                            break;
                        }
                        // The current device mode decides which id set the message is read in:
                        // BOOTLOADER uses the bootloader ids, SWAP_BIT_BOOTLOADER uses the
                        // application-updater parser, every other mode uses the swap-bit ids.
                        if( USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.BOOTLOADER )
                        {
                            parse_bootloader_msgs(inData);
                        }
                        else if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.SWAP_BIT_BOOTLOADER)
                        {
                            parse_application_updater_msgs(inData);
                        }
                        else
                        {
                            parse_swapbit_updater_msgs(inData);
                        }
                    }
                    break;
                default:
                break;
            }
        }

        /// <summary>
        /// Reply layout is id, length, status; the status byte at index 2 is stored before the
        /// event is set so the waiting thread reads the new value.
        /// </summary>
        private void parse_swapbit_updater_msgs(byte[] inData)
        {
            switch ((UsbCommands)inData[0])
            {
                case UsbCommands.USB_MSG_ERASE_CHIP_REPLY:
                    EraseChipAck = inData[2];
                    this.EraseFlashAckSignal.Set();
                    break;
                case UsbCommands.USB_MSG_DATA_FLASH_REPLY:
                    FlashDataAck = inData[2];
                    this.FlashDataAckSignal.Set();
                    break;
                case UsbCommands.USB_MSG_SWITCH_APP_REPLY:
                    SwitchAppAck = inData[2];
                    this.SwitchAppAckSignal.Set();
                    break;
                case UsbCommands.USB_MSG_DECRYPT_FILE_INFO_REPLY:
                    // Byte 1 gives the payload length, so a reply of id, 5, then five bytes yields
                    // a five-byte DecryptInfo copied from index 2.
                    DecryptInfo = new byte[inData[1]];
                    Array.Copy(inData, 2, DecryptInfo, 0, DecryptInfo.Length);
                    FileInfo = true;
                    break;
                default:
                    Console.WriteLine("FirmwareUpdater: Unknown msgid. " + inData[0].ToString());
                    break;
            }
        }

        private void parse_bootloader_msgs(byte[] inData)
        {
            switch ((USBCommandsBootloader)inData[0])
            {
                case USBCommandsBootloader.ERASE_CHIP:
                    EraseChipAck = inData[2];
                    this.EraseFlashAckSignal.Set();
                    break;
                case USBCommandsBootloader.FLASH_DATA_RET:
                    FlashDataAck = inData[2];
                    this.FlashDataAckSignal.Set();
                    break;
                case USBCommandsBootloader.RUN_APP:
                    SwitchAppAck = inData[2];
                    this.SwitchAppAckSignal.Set();
                    break;
                case USBCommandsBootloader.DECRYPT_FILE_INFO:
                    DecryptInfo = new byte[inData[1]];
                    Array.Copy(inData, 2, DecryptInfo, 0, DecryptInfo.Length);
                    FileInfo = true;
                    break;
                default:
                    Console.WriteLine("FirmwareUpdater: Unknown msgid. " + inData[0].ToString());
                    break;
            }
        }

        private void parse_application_updater_msgs(byte[] inData)
        {
            switch ((UsbCommands)inData[0])
            {
                // The application-side reset id comes from another enum and is cast into
                // UsbCommands only so it can sit in this switch.
                case (UsbCommands)USBCommandsSwapBitApplication.SYSTEM_RESET:
                    SwitchAppAck = inData[2];
                    this.SwitchAppAckSignal.Set();
                    break;
                case UsbCommands.USB_MSG_DECRYPT_FILE_INFO_REPLY:
                    DecryptInfo = new byte[inData[1]];
                    Array.Copy(inData, 2, DecryptInfo, 0, DecryptInfo.Length);
                    FileInfo = true;
                    break;
                default:
                    Console.WriteLine("FirmwareUpdater: Unknown msgid. " + inData[0].ToString());
                    break;
            }
        }

        /// <summary>
        /// Flash the device with the new firmware.
        /// This command will check the connected device and run the
        /// appropriate flash -- IMXRT or the line based update.
        /// </summary>
        /// <param name="path">Path to the update file</param>
        /// <param name="devName">The name of the device to update</param>
        /// <param name="del">Function to call for status updates</param>
        /// <param name="version">Current version of the software (for user to see upon update)</param>
        public static void UpdateFirmware(string path, string devName, UpdateStatus del, string version)
          {
            // The constructor registers for USB data and raises the link speed before any work
            // starts.
            Updater = new FirmwareUpdater(devName, path, del, version);

            Updater.ProgressBarReset();

            BackgroundWorker WorkerThread = new BackgroundWorker();
            WorkerThread.WorkerReportsProgress = true;
            WorkerThread.WorkerSupportsCancellation = true;

            // These two product ids select the signed-image chunk path; every other device uses
            // the line-based update.
            if (USB.UsbComm.GetConnectedPid() == "pid_0211" || USB.UsbComm.GetConnectedPid() == "pid_020b")
            {
                WorkerThread.DoWork += Updater.UpdateDeviceIMXRT;
            }
            else
            {
                WorkerThread.DoWork += Updater.UpdateDevice;
            }
            WorkerThread.RunWorkerCompleted += Updater.FlashCompleted;
            WorkerThread.ProgressChanged += Updater.ProgressChanged;

            // Returns at once; results arrive later through ProgressChanged and FlashCompleted.
            WorkerThread.RunWorkerAsync();
        }

        private void FlashCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Console.WriteLine("Flashing compelted");
            if (UpdateStatusFunc != null)
            {
                // A null Result sends no FlashComplete report to the caller.
                if (e.Result == null)
                {
                    Console.WriteLine("NUll result");
                    return;
                }
                UpdateStatusFunc(StatusType.FlashComplete, (int)e.Result);
            }
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (UpdateStatusFunc != null)
            {
                UpdateStatusFunc(StatusType.Progress, e.ProgressPercentage);
            }
        }

        private void ProgressBarReset()
        {
            if (UpdateStatusFunc != null)
            {
                UpdateStatusFunc(StatusType.Progress, 0);
            }
        }

        /// <summary>
        ///  Update the MCU FLASH with the new hex file.
        ///  First send an Erase Chip message. Wait for an ack.
        ///  Then send each line of the hex file in sequence.
        /// </summary>
        private void UpdateDevice(object sender, DoWorkEventArgs e)
        {
            // Result starts as NoError and is overwritten by the first failing step, which also
            // closes the file and returns.
            BackgroundWorker worker = sender as BackgroundWorker;
            e.Result = CompleteStatus.NoError;

            #region Open Filestream
            FileStream fs;

            try
            {
               fs = new FileStream(UpdateFilePath, FileMode.Open, FileAccess.Read);
            }
            catch(Exception ex)
            {
                
                if(UpdateFilePath == null )
                {
                    MessageBox.Show("Update path null. Exception: " + ex.ToString());
                }
                else
                {
                    MessageBox.Show("Update path caused exception: " + ex.ToString()+
                        " (" + UpdateFilePath+ ")");
                }
                e.Result = CompleteStatus.InvalidFilePath;
                return;
            }
            #endregion


            // In APPLICATION mode the device must first be reset into its bootloader: SwitchApp
            // waits up to 20 s for the reconnect, then the mode is polled for up to 40 × 100 ms,
            // about 4 s more.
            if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.APPLICATION)//check if we are connected to the Application.
            {
               SwitchApp();//switch to bootolader for updating
               Thread.Sleep(250);
               int retry_sw2boot = 0;
               while (retry_sw2boot++ < 40)
               {
                   if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.BOOTLOADER)
                   { break; }
                   Thread.Sleep(100);
               }
              if (USB.UsbComm.GetDeviceMode() != USB.UsbComm.DeviceMode.BOOTLOADER)
                {
                    Console.WriteLine("Failed to switch to bootloader");
                    fs.Close();
                    e.Result = CompleteStatus.FailedSwitchApp;
                    return;
                }

            }

            # region Validate FileContents
            string UpdateFileAppVersionStr = "";
            // Validation reads the header and rewinds the stream to position 0, so the download
            // below starts from the first byte.
            if (!ValidateFile(UpdateDeviceName, fs, ref UpdateFileAppVersionStr)) //check if we are updating the right file.
            {
                Console.WriteLine("Failed to validate file");
                fs.Close();
                e.Result = CompleteStatus.InvalidTarget;
                return;
            }
            Console.WriteLine("File good");
            #endregion


            #region Update?
            // Runs on the worker thread and blocks it until the user answers; No cancels before
            // anything is erased.
            if (MessageBox.Show("Curernt Version: " + CurrentVersion + "\nNew Version: " + UpdateFileAppVersionStr + "\nDo you want to update?", "Firmware Update",
          MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                fs.Close();
                e.Result = CompleteStatus.UserCanceled;
                return;
            }
            #endregion

            #region EraseChip
            byte ret;
            
            ret = EraseChip();
            if (ret != 0)
            {
                Console.WriteLine("Failed to erase chip: " + ret.ToString());
                fs.Close();
                e.Result = CompleteStatus.FailedChipErase;
                return;
            }
            else
            {
                Console.WriteLine("Erased chip");
            }
            #endregion

            #region DownloadFlash
            byte[] ReadBuffer = new byte[64];

            int num_bytes_read = 0;
            // A byte, so it wraps after 255; the modulo test below fires at 150 and again each
            // time it wraps to 0.
            byte lineNumber = 0;

            long len = fs.Length;
            Console.WriteLine("File length " + len.ToString());
            worker.ReportProgress(0);
            while (len > 0)
            {
                // Each chunk ends with the bytes 0x20 0x21 or stops at 64 bytes or at end of file;
                // a zero count means the file ended before len reached 0.
                num_bytes_read = GetNextLine(fs, ReadBuffer); // Read the file line by line, up to the 0x20 0x21 line end
                if (num_bytes_read == 0)
                {
                    fs.Close();
                    e.Result = CompleteStatus.FailedFlashDownload;
                    return;
                }

                ret = SendFlashData(ReadBuffer, (byte)num_bytes_read, lineNumber); // send that line

                if (ret != 0)
                {
                    fs.Close();
                    e.Result = CompleteStatus.FailedFlashDownload;
                    return;
                }
                lineNumber++;
                // len counts bytes not yet sent, so it reaches 0 exactly when the whole file has
                // been read.
                len -= num_bytes_read; //update with amount of data that was read in the line.
                if (lineNumber % 150 == 0)
                {
                    // Example: a 10000-byte file with 2500 bytes left gives (7500 / 10000) × 100 =
                    // 75 percent.
                    worker.ReportProgress((int)(((double)(fs.Length - len) / fs.Length) * 100));
                }
            }
            fs.Close();

            worker.ReportProgress(100);
            #endregion

            #region SwitchApp
            // The link goes back to the slow transmit speed before the device is told to run its
            // application.
            USB.UsbComm.ChangeToSlowAsyncTx_speed();
            byte switchret = SwitchApp();
            if (switchret != 0)
            {
                Console.WriteLine("SwitchRet: " + switchret.ToString());
                e.Result = CompleteStatus.FailedSwitchApp;
                return;
            }
            #endregion
        }

        /// <summary>
        /// Packet layout is id, length, last-chunk flag, then the data; with 61 data bytes the
        /// packet is 64 bytes.
        /// </summary>
        private byte SendRawFlashData(byte[] flashData, byte flashLength, byte lastChunk)
        {
            uint extra_byte = 1;
            byte[] little_buffer = new byte[(flashLength + 2 + extra_byte)]; //new arrays are initialized to zero.
            if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
            {
                little_buffer[0] = (byte)UsbCommands.USB_MSG_DATA_FLASH;
            }
            else
            {
                little_buffer[0] = (byte)USBCommandsBootloader.FLASH_DATA;
            }
            little_buffer[1] = flashLength;
            little_buffer[2] = lastChunk;
            Array.Copy(flashData, 0, little_buffer, 3, flashLength);

            FlashDataAck = 0xFF;
            FlashDataAckSignal.Reset();
            USB.UsbComm.Send(little_buffer);

            // 5 × 10000 ms is a 50 s wait; if no reply arrives FlashDataAck is still 0xFF and is
            // returned as a failure.
            if (FlashDataAckSignal.WaitOne(5 * 10000))
            {
                return FlashDataAck;
            }

            return FlashDataAck;
        }

        /// <summary>
        ///  Update an IMXRT board with a signed image.
        ///  The file is sent raw in chunks of up to 61 bytes, the last chunk is flagged.
        /// </summary>
        private void UpdateDeviceIMXRT(object sender, DoWorkEventArgs e)
        {
            // Same flow as UpdateDevice, but the device is never switched to its bootloader first
            // and the file is sent as fixed-size raw chunks.
            BackgroundWorker worker = sender as BackgroundWorker;
            e.Result = CompleteStatus.NoError;

            #region Open Filestream
            FileStream fs;

            try
            {
                fs = new FileStream(UpdateFilePath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                if (UpdateFilePath == null)
                {
                    MessageBox.Show("Update path null. Exception: " + ex.ToString());
                }
                else
                {
                    MessageBox.Show("Update path caused exception: " + ex.ToString() +
                        " (" + UpdateFilePath + ")");
                }
                e.Result = CompleteStatus.InvalidFilePath;
                return;
            }
            #endregion

            #region Validate FileContents
            string UpdateFileAppVersionStr = "";
            if (!ValidateFile(UpdateDeviceName, fs, ref UpdateFileAppVersionStr))
            {
                Console.WriteLine("Failed to validate file");
                fs.Close();
                e.Result = CompleteStatus.InvalidTarget;
                return;
            }
            Console.WriteLine("File good");
            #endregion

            #region Update?
            if (MessageBox.Show("Curernt Version: " + CurrentVersion + "\nNew Version: " + UpdateFileAppVersionStr + "\nDo you want to update?", "Firmware Update",
          MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                fs.Close();
                e.Result = CompleteStatus.UserCanceled;
                return;
            }
            #endregion

            #region EraseChip
            byte ret = EraseChip();
            if (ret != 0)
            {
                Console.WriteLine("Failed to erase chip: " + ret.ToString());
                fs.Close();
                e.Result = CompleteStatus.FailedChipErase;
                return;
            }
            Console.WriteLine("Erased chip");
            #endregion

            #region DownloadFlash
            byte[] ReadBuffer = new byte[64];
            int num_bytes_read = 0;

            long len = fs.Length;
            Console.WriteLine("File length " + len.ToString());
            worker.ReportProgress(0);
            while (len > 0)
            {
                // Reads at most 61 bytes, so a 130-byte file goes out as 61, 61 and 8 bytes.
                num_bytes_read = fs.Read(ReadBuffer, 0, 61);
                len -= num_bytes_read;
                // The flag is 1 only on the chunk that brings len to 0; in the 130-byte example
                // that is the 8-byte chunk.
                byte lastChunk = (byte)(len == 0 ? 1 : 0); // flag the final chunk for the device

                ret = SendRawFlashData(ReadBuffer, (byte)num_bytes_read, lastChunk);
                if (ret != 0)
                {
                    fs.Close();
                    e.Result = CompleteStatus.FailedFlashDownload;
                    return;
                }
                // Progress is reported after every chunk here, not every 150 as in the line-based
                // path.
                worker.ReportProgress((int)(((double)(fs.Length - len) / fs.Length) * 100));
            }
            fs.Close();

            worker.ReportProgress(100);
            #endregion

            #region SwitchApp
            USB.UsbComm.ChangeToSlowAsyncTx_speed();
            byte switchret = SwitchApp();
            if (switchret != 0)
            {
                Console.WriteLine("SwitchRet: " + switchret.ToString());
                e.Result = CompleteStatus.FailedSwitchApp;
                return;
            }
            #endregion
        }

        /// <summary>
        /// The command depends on the current mode: the bootloader is told to run the application,
        /// the swap-bit application is told to switch, the plain application is reset. In any other
        /// mode the id byte stays 0.
        /// </summary>
        private byte SwitchApp()
        {
            byte[] sendBuf = new byte[2];
            sendBuf[1] = 0;
            if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.BOOTLOADER)
            {
                sendBuf[0] = (byte)USBCommandsBootloader.RUN_APP;
            }
            else if( USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
            {
                sendBuf[0] = (byte)UsbCommands.USB_MSG_SWITCH_APP;
            }
            else if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.APPLICATION)
            {
                sendBuf[0] = (byte)USBCommandsApplication.SYSTEM_RESET;
            }
            SwitchAppAck = 0xFF;
            SwitchAppAckSignal.Reset();
            // Success is judged only by a reconnect event within 20 s; SwitchAppAck is cleared but
            // not read, so the result is 0 on reconnect and 255 otherwise.
            ReconnectSignal.Reset();

            USB.UsbComm.Send(sendBuf);

            Console.WriteLine("Waiting for reconnect...");
            if (ReconnectSignal.WaitOne(20 * 1000))
            {
                Console.WriteLine("Reconnect signal received ");
                return 0;
            }
            else
            {
                Console.WriteLine("Reconnect signal not received ");
                return 255;
            }
        }

        /// <summary>
        /// Byte 1 is 0 in both branches, since new arrays start zeroed.
        /// </summary>
        private byte EraseChip()
        {
            byte[] sendBuf = new byte[2];
            if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
            {
                sendBuf[0] = (byte)UsbCommands.USB_MSG_ERASE_CHIP;
                sendBuf[1] = 0x00;
            }
            else
            {
                sendBuf[0] = (byte)USBCommandsBootloader.ERASE_CHIP;
            }
            EraseFlashAckSignal.Reset();
            EraseChipAck = 0xFF;

            USB.UsbComm.Send(sendBuf);
            // Waits up to 10 s; on timeout EraseChipAck is still 0xFF, which callers treat as a
            // failed erase.
            if (EraseFlashAckSignal.WaitOne(10 * 1000))
            {
                return EraseChipAck;
            }
            else
            {
                return EraseChipAck;
            }
        }

        /// <summary>
        /// Read the input stream until the bytes 0x20 0x21 are in the stream. Store in dataArray
        /// </summary>
        /// <param name="fileStream"></param>
        /// <param name="dataArray"></param>
        /// <returns>The number of bytes read upto and including 0x21</returns>
        private static int GetNextLine(Stream fileStream, byte[] dataArray)
        {
            // Stops at the 0x20 0x21 pair, when dataArray is full, or at end of stream; the pair
            // is only checked once index is at least 2.
            bool foundVal = false;
            int index = 0;

            while (foundVal == false && index < dataArray.Length)
            {
                int nextByte = fileStream.ReadByte();
                if (nextByte < 0)
                {
                    break;
                }
                dataArray[index] = (byte)nextByte;
                if ((index > 1) && (dataArray[index - 1] == 0x20) && (dataArray[index] == 0x21))
                {
                    foundVal = true;
                }
                index++;
            }

            // Returns the number of bytes stored; 0 only when the stream is already at its end.
            return index;
        }

        private byte SendFlashData(byte[] flashData, byte flashLength, byte lineNumber)
        {
            // Packet layout is id, length, then the line bytes; the lineNumber parameter is not
            // placed in the packet.
            byte[] little_buffer = new byte[flashLength + 2]; //new arrays are initialized to zero.
            if (USB.UsbComm.GetDeviceMode() == USB.UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
            {
                little_buffer[0] = (byte)UsbCommands.USB_MSG_DATA_FLASH;
            }
            else
            {
                little_buffer[0] = (byte)USBCommandsBootloader.FLASH_DATA;
            }
            little_buffer[1] = flashLength;
            Array.Copy(flashData, 0, little_buffer, 2, flashLength);

            FlashDataAck = 0xFF;
            FlashDataAckSignal.Reset();

            USB.UsbComm.Send(little_buffer);

            if (FlashDataAckSignal.WaitOne(5 * 10000))
            {
                return FlashDataAck;
            }

            return FlashDataAck;
        }

        /// <summary>
        /// Works in place, with byte arithmetic wrapping modulo 256. With the default lineNumber 0,
        /// each byte loses 0x10 plus its index, so 0x35 at index 0 becomes 0x25 ('%').
        /// </summary>
        private static void DecryptLine(byte[] line, int lineNumber = 0)
        {
            for (int i = 0; i < line.Length; i++)
            {
                line[i] = (byte)(line[i] - 0x10 - i - (lineNumber % 107));
            }
        }

        /// <summary>
        /// Check if the file is the same firmware type for the target
        /// </summary>
        /// <param name="devName"></param>
        /// <param name="fs"></param>
        /// <param name="UpdateFileAppVersionStr"></param>
        /// <returns></returns>
        private bool ValidateFile(string devName, FileStream fs, ref string UpdateFileAppVersionStr)
        {
            string pid = USB.UsbComm.GetConnectedPid();
            bool retval = false;
            
            // The same two product ids as UpdateFirmware: those files are checked as signed
            // images, all others by their text header.
            if (pid == "pid_0211" || pid == "pid_020b") //are we a new board? (IMXRT10xx?)
            {
                retval = Validate_MCUBOOT_File(fs, ref UpdateFileAppVersionStr);
            }
            else
            {
                retval = validate_PUFX_File(devName, fs, ref UpdateFileAppVersionStr);
            }
            return retval;
        }

        private bool validate_PUFX_File(string devName, FileStream fs, ref string UpdateFileAppVersionStr)
        {
            //"%AAP4_CH41,10.8,20.1"
            bool matchingDeviceFound = false;
            byte[] ReadBuffer = new byte[64];
            fs.Position = 0;
            // Only the first chunk of the file is read and transformed; a valid header starts with
            // '%' after DecryptLine.
            GetNextLine(fs, ReadBuffer);
            DecryptLine(ReadBuffer);
            if (ReadBuffer[0] == '%')
            {
                string[] dataArray;
                // Takes 61 bytes from index 1, dropping the leading '%', and splits on commas;
                // field 0 is the target name and field 1 the version shown to the user, so the
                // header must hold at least two fields.
                dataArray = System.Text.Encoding.Default.GetString(ReadBuffer, 0x01, ReadBuffer.Length - 1 - 2).Split(',');
                foreach(string s in dataArray)
                {
                    Console.WriteLine(s);
                }
                UpdateFileAppVersionStr = dataArray[1];
                if (dataArray[0] == devName)
                {
                    matchingDeviceFound = true;
                }
                else if (dataArray[0] == "AAP4_CH41" &&
                    devName == "AP4-CH41")
                {
                    matchingDeviceFound = true;
                }
                else if (dataArray[0] == "A228_AP_SUB_CH41" &&
                    devName == "APSUB-CH41")
                {
                    matchingDeviceFound = true;
                }
                else
                {
                    Console.WriteLine("Target(" + devName + ") does not match file(" + dataArray[0] + ")");
                }
            }
            // Rewinds so the caller's download reads the file from its start.
            fs.Position = 0;
            return matchingDeviceFound;
        }

        private bool Validate_MCUBOOT_File(FileStream fs, ref string UpdateFileAppVersionStr)
        {
            bool signatureverify = false;

            // Mcuboot reads the file again from UpdateFilePath; the stream passed in is only
            // rewound.
            Mcuboot file = new Mcuboot(UpdateFilePath);
            signatureverify = file.Process();

            Console.WriteLine("Valid Signature: "+ signatureverify.ToString());
            if (signatureverify)
            {
                // Example: version 1.2.3 with build 45 is shown as "1.2.3(+45)".
                UpdateFileAppVersionStr = file.m_file_info.version_major.ToString() + "." + file.m_file_info.version_minor.ToString() + "." + file.m_file_info.version_revision.ToString() + "(+" + file.m_file_info.version_build_num.ToString() + ")";
                Console.WriteLine("Application Name: " + file.m_file_info.image_name);
            }

            fs.Position = 0;
            return signatureverify;
        }

        /// <summary>
        /// Sends the first raw line to the device to transform, then checks the returned header;
        /// unlike validate_PUFX_File it accepts only an exact name match.
        /// </summary>
        private bool ValidateFileOld(string devName, FileStream fs, ref string UpdateFileAppVersionStr )
        {
            bool matchingDeviceFound = false;

            fs.Position = 0;
            byte[] ReadBuffer = new byte[64];
            int num_bytes_read = GetNextLine(fs, ReadBuffer);

            byte[] little_buff = new byte[64];
            // Uses the bootloader id in BOOTLOADER mode and the swap-bit id otherwise, so the
            // reply is routed to a parser that fills DecryptInfo.
            little_buff[0] = USB.UsbComm.DeviceMode.BOOTLOADER==(USB.UsbComm.GetDeviceMode()) ?
                (byte)USBCommandsBootloader.DECRYPT_FILE_INFO:(byte)UsbCommands.USB_MSG_DECRYPT_FILE_INFO;
            // Packet layout is id, length (line length plus one), a zero byte, then the line
            // bytes.
            little_buff[1] = (byte)(1 + num_bytes_read);
            little_buff[2] = 0;
            Array.Copy(ReadBuffer,0,little_buff,3,num_bytes_read);

            FileInfo = false;
            USB.UsbComm.Send(little_buff);

            int count = 0;
            // Polls every 10 ms and gives up after about 200 polls, roughly 2 s, returning false
            // after a message box.
            while (!FileInfo)
            {
                Thread.Sleep(10);
                count++;
                if (count > 200)
                {
                    MessageBox.Show("Failed receiving a response!", "Update Failed",MessageBoxButton.OK);
                    return false;
                }
            }
            
            if (DecryptInfo[0] == '%')
            {
                string[] dataArray;

                // Same header parsing as validate_PUFX_File, here on the payload the device sent
                // back.
                dataArray = System.Text.Encoding.Default.GetString(DecryptInfo, 0x01, DecryptInfo.Length - 1 - 2).Split(',');
                foreach (string s in dataArray)
                {
                    Console.WriteLine(s);
                }

                UpdateFileAppVersionStr = dataArray[1];

                if (dataArray[0] == devName)
                {
                    matchingDeviceFound = true;
                }
                else
                {
                    Console.WriteLine("Target(" + devName + ") does not match file(" + dataArray[0] + ")");
                }
            }

            fs.Position = 0;

            return matchingDeviceFound;
        }
    }
}
