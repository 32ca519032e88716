/*
 * Queries the connected device over USB for its hardware version, application version, serial
 * number and product name, and starts firmware updates from a chosen file. Refresh sends a
 * device-info request chosen by the device mode. UsbComm calls UsbUpdate for each connection event
 * or incoming message, and UsbUpdate hands the data to the parser for the current mode. Parsers
 * fill the version fields and then call the static UpdateDel list so listeners can read the values
 * through the getters. In bootloader mode some replies also send RUN_APP unless recovery mode is
 * set or an update is running. btn_select_Click starts an update, and UpdateStatus reports its
 * progress and result.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;


using System.Windows.Threading;
using USB;
using USBCommands;
using System.Reflection;

namespace AmpPRO.Pages
{
    /// <summary>
    /// Interaction logic for Updater.xaml
    /// </summary>
    public partial class Updater : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Listeners take no arguments and read the new values back through the getters.
        /// </summary>
        public delegate void UpdaterUpdate();
        /// <summary>
        /// Static, so every Updater instance shares one list; AddDelegate only ever adds to it.
        /// </summary>
        static UpdaterUpdate UpdateDel;

        private FirmwareUpdater FirmUpdater;
        private UsbComm updateComm;

        /// <summary>
        /// Set from the start of an update until UpdateStatus reports FlashComplete. While it is
        /// set, bootloader replies send no RUN_APP.
        /// </summary>
        private bool IsUpdating;

        /// <summary>
        /// The shape of these arrays depends on the reply that filled them. A V1 reply gives 2
        /// hardware and 3 application bytes, and a V2 reply gives 1 and 2. GET_VERSIONS gives 1
        /// hardware byte and 1 or 2 application bytes, while the text-based bootloader replies give
        /// UTF-8 text. A disconnect nulls all of them.
        /// </summary>
        private byte[] HardwareVersion;
        private byte[] AppVersion;
        private byte[] BootloaderVer;
        private byte[] SerialNumber;
        private string ProductName;
        /// <summary>
        /// Set by a V2 reply in application mode and cleared on every connection event. While it is
        /// set, a V1 reply is answered with a V2 request instead of being parsed.
        /// </summary>
        private bool UseNewVersions;
        string FileName = "";
        /// <summary>
        /// When set, bootloader replies never send RUN_APP, so the device stays in its bootloader.
        /// </summary>
        static bool RecoveryMode;
        /// <summary>
        /// Armed by Refresh. The first UNKNOWN_MSG from a bootloader then triggers one GET_VERSIONS
        /// request, and either text-based version reply disarms it.
        /// </summary>
        private static volatile bool lookForUnkwnMsg;
        private static volatile bool newBlMsgStructRx; // flag to tell which version of msg structure device responded to

        /// <summary>
        /// The first byte of each sent or received message; each reply value is its request value
        /// plus one.
        /// </summary>
        enum USB_Msg_Hdr
        {
            USB_MSG_GET_DEVICE_INFO = 0x03,
            USB_MSG_GET_DEVICE_INFO_REPLY = 0x04,
            USB_MSG_GET_DEVICE_INFO_V2 = 0x05,
            USB_MSG_GET_DEVICE_INFO_V2_REPLY = 0x06,
        };

        /// <summary>
        /// Values of the type argument that UsbComm passes to UsbUpdate.
        /// </summary>
        enum USB_event_Type
        {
            USB_CONNECTION_SYSTEM_EVENT = 0,
            USB_DATA_MSG = 1
        };

        public Updater()
        {
            InitializeComponent();
            btn_select.Visibility = Visibility.Visible;
            pb_progress.Visibility = Visibility.Hidden;

            // UsbUpdate becomes the callback for connection events and incoming messages.
            updateComm = new UsbComm(this.UsbUpdate);          
        }

        public void AddDelegate(UpdaterUpdate del)
        {
            // Uses +=, so repeated calls, even with the same method, each add one more call per
            // notification.
            UpdateDel += del;
        }

        public byte[] GetHardwareVersion()
        {
            return HardwareVersion;
        }

        public byte[] GetAppVersion()
        {
            return AppVersion;
        }

        public string GetProductName()
        {
            return ProductName;
        }

        public bool UpdateInProgress()
        {
            return IsUpdating;
        }
        public bool GetIfNewMsgStruct()
        {
            // True only after a text-based bootloader reply since the last Refresh, which resets
            // it.
            return newBlMsgStructRx;
        }
        
        public string[] GetSideButtons()
        {
            // The single entry's label follows the connection state at the moment of the call.
            string[] sButtons = { UsbComm.IsConnected() ? "Update Firmware" : "Connect Module" };
            return sButtons;
        }

        public void Refresh()
        {
            // Application and swap-bit modes both start with the V2 request. In bootloader mode
            // the request depends on the connected PID.
            if (UsbComm.IsConnected())
            {
                byte[] data = new byte[1];
                if(UsbComm.GetDeviceMode() == UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
                {
                    data[0] = (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2;
                }
                else if (UsbComm.GetDeviceMode() == UsbComm.DeviceMode.APPLICATION)
                {
                    data[0] = (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2;
                }
                else if (UsbComm.GetDeviceMode() == UsbComm.DeviceMode.BOOTLOADER)
                {
                    // Only this PID is asked for its bootloader version; every other bootloader is
                    // asked for its application version.
                    if(UsbComm.GetConnectedPid() == "pid_0211")
                        data[0] = (byte)USBCommandsBootloader.GET_BOOTLOADER_VERSION_VER;
                    else
                        data[0] = (byte)USBCommandsBootloader.GET_APPLICATION_VERSION_VER;
                }

                // Reset before sending so that the reply to this request decides the flag. Arming
                // lookForUnkwnMsg lets a bootloader that rejects the request fall back to
                // GET_VERSIONS.
                newBlMsgStructRx = false;
                lookForUnkwnMsg = true;
                UsbComm.Send(data);

                MainGrid.Visibility = Visibility.Visible;
            }
            else
            {
                // With no device connected, the whole panel is hidden.
                MainGrid.Visibility = Visibility.Hidden;
            }
        }

        public void SideButtonClick(int btnNum)
        {
            Console.WriteLine("Update: Button " + btnNum + " clicked");
        }
        
        private void btn_select_Click(object sender, RoutedEventArgs e)
        {            
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();

            // Nothing is known about the device yet, so neither a file type nor a current version
            // can be chosen.
            if (ProductName == "" || AppVersion == null)
                return;


                // The extension follows the connected PID: two PIDs take .pufg, two take .pufm,
                // and all others take .pufx. The same grouping is checked again on the chosen file
                // below.
                if (UsbComm.GetConnectedPid() == "pid_010b" || UsbComm.GetConnectedPid() == "pid_0106") // Headphone Amp or Ampgo bootloader pid 
                    fileDialog.Filter = "Zelvor Update File (*.pufg)|*.pufg";
                else if (UsbComm.GetConnectedPid() == "pid_0211" || UsbComm.GetConnectedPid() == "pid_020b") // Head-Fi TEMPO or TEMPO FIO Bootloader pid
                    fileDialog.Filter = "Zelvor Update File (*.pufm)|*.pufm";
                else
                    fileDialog.Filter = "Zelvor Update File (*.pufx)|*.pufx";

                fileDialog.FilterIndex = 1;
                fileDialog.RestoreDirectory = true;

                
                if (fileDialog.ShowDialog() == true)
                {
                    string currVersion = "";
                    // The format depends on how AppVersion was filled. A 0xfb or 0xfc bootloader
                    // reply leaves UTF-8 text. Three bytes come from a V1 reply, e.g. {1,2,3} gives
                    // "01.02.03". One byte, as an older bootloader's 0xf0 reply can give, is shown
                    // as is. Otherwise the first two bytes are big-endian, e.g. {0x01,0x2C} gives
                    // "300".
                    if (AppVersion != null)
                    {
                        if (UsbComm.GetDeviceMode() == UsbComm.DeviceMode.BOOTLOADER && newBlMsgStructRx)
                        {
                            currVersion = new UTF8Encoding().GetString(AppVersion);
                        }
                        else if (AppVersion.Length == 3)
                        {
                            currVersion = String.Format("{0:D2}.{1:D2}.{2:D2}", AppVersion[0], AppVersion[1], AppVersion[2]);
                        }
                        else if (AppVersion.Length == 1)
                        {
                            currVersion = String.Format("{0}", AppVersion[0]);
                        }
                        else
                        {
                            currVersion = String.Format("{0}", (AppVersion[0] << 8) | AppVersion[1]);
                        }
                        string fileExt = System.IO.Path.GetExtension(fileDialog.FileName);
                        // The extension is compared again using exact, case-sensitive matching. A
                        // mismatch or a missing extension returns without any message.
                        if (!string.IsNullOrEmpty(fileExt))
                        {
                            bool RightFileExt = false;
                            if (UsbComm.GetConnectedPid() == "pid_010b" || UsbComm.GetConnectedPid() == "pid_0106") // Headphone Amp or Ampgo bootloader pid 
                            {
                                if (fileExt == ".pufg")
                                    RightFileExt = true;
                            }
                            else if (UsbComm.GetConnectedPid() == "pid_0211" || UsbComm.GetConnectedPid() == "pid_020b") // Head-Fi TEMPO or TEMPO FIO Bootloader pid
                            {
                                if (fileExt == ".pufm")
                                    RightFileExt = true;
                            }
                            else if (fileExt == ".pufx")
                                RightFileExt = true;

                            if (RightFileExt)
                            {
                                // Set before the call so bootloader replies during the update send
                                // no RUN_APP; UpdateStatus clears it.
                                IsUpdating = true;
                                // Progress and the final result come back through UpdateStatus.
                                FirmwareUpdater.UpdateFirmware(fileDialog.FileName, ProductName, new FirmwareUpdater.UpdateStatus(UpdateStatus), currVersion);
                                btn_select.Visibility = Visibility.Hidden;
                                pb_progress.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Progress carries the progress bar value. FlashComplete carries a CompleteStatus cast to
        /// int. Values not listed show no message, but the UI is still reset and IsUpdating
        /// cleared.
        /// </summary>
        private void UpdateStatus(FirmwareUpdater.StatusType type, int val)
        {
            if (type == FirmwareUpdater.StatusType.Progress)
            {
                // Progress values go straight into the bar.
                pb_progress.Value = val;
            }
            else if (type == FirmwareUpdater.StatusType.FlashComplete)
            {
                switch ((FirmwareUpdater.CompleteStatus)val)
                {
                    case FirmwareUpdater.CompleteStatus.FailedChipErase:
                        System.Windows.MessageBox.Show("Failed to erase chip.", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.FailedFlashDownload:
                        System.Windows.MessageBox.Show("Failed downloading to chip.", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.NoError:
                        System.Windows.MessageBox.Show("Update completed.", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.InvalidFilePath:
                        System.Windows.MessageBox.Show("Invalid file path.", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.InvalidTarget:
                        System.Windows.MessageBox.Show("Wrong product connected for this update file", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.FailedSwitchApp:
                        System.Windows.MessageBox.Show("Failed to restart the chip.", "Update Status");
                        break;
                    case FirmwareUpdater.CompleteStatus.UserCanceled:
                        System.Windows.MessageBox.Show("User canceled the update.", "Update Status");
                        break;
                }

                Console.WriteLine("Update Complete: " + val);

                // Restores the select button and hides the bar whatever the outcome.
                btn_select.Visibility = Visibility.Visible;
                pb_progress.Visibility = Visibility.Hidden;
                IsUpdating = false;
            }
        }

        private void UsbUpdate(byte type, byte[] inData)
        {
            // For a connection event, inData[0] above zero means connected and triggers a new
            // request; zero clears every device field.
            if (type == (byte)USB_event_Type.USB_CONNECTION_SYSTEM_EVENT)
            {
                if (inData[0] > 0)
                {
                    Refresh();
                }
                else
                {
                    HardwareVersion = null;
                    AppVersion = null;
                    BootloaderVer = null;
                    SerialNumber = null;
                    ProductName = "";
                }
                // Cleared on both connect and disconnect, so the next device's V1 reply is parsed
                // rather than answered with a V2 request.
                UseNewVersions = false;
                // Listeners are told now, with cleared fields on disconnect; after a connect,
                // fresh values arrive with later replies.
                if (UpdateDel != null)
                    UpdateDel();
            }
            else if (type == (byte)USB_event_Type.USB_DATA_MSG)
            {
                // Messages are routed by the mode UsbComm reports when they arrive.
                if (UsbComm.GetDeviceMode() == UsbComm.DeviceMode.SWAP_BIT_APPLICATION)
                {
                    parse_swapbit_commands(inData);
                }
                else if(UsbComm.GetDeviceMode() == UsbComm.DeviceMode.APPLICATION)
                {
                    parse_appMode_commnads(inData);
                }
                else if (UsbComm.GetDeviceMode() == UsbComm.DeviceMode.BOOTLOADER)
                {                    
                    parse_bootloaderMode_commnads(inData);
                }
            }
        }

        private void parse_swapbit_commands(byte[] inData)
        {
            // Headers not listed are ignored.
            switch (inData[0])
            {
                // V1 reply layout: byte 1 is a length, bytes 2–3 hardware, 4–6 application, 7–22
                // serial, and 23 onward the name.
                case (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_REPLY:
                    HardwareVersion = new byte[2];
                    AppVersion = new byte[3];
                    SerialNumber = new byte[16];
                    ProductName = "";

                    HardwareVersion[0] = inData[2];
                    HardwareVersion[1] = inData[3];
                    AppVersion[0] = inData[4];
                    AppVersion[1] = inData[5];
                    AppVersion[2] = inData[6];
                    SerialNumber[0] = inData[7];
                    SerialNumber[1] = inData[8];
                    SerialNumber[2] = inData[9];
                    SerialNumber[3] = inData[10];
                    SerialNumber[4] = inData[11];
                    SerialNumber[5] = inData[12];
                    SerialNumber[6] = inData[13];
                    SerialNumber[7] = inData[14];
                    SerialNumber[8] = inData[15];
                    SerialNumber[9] = inData[16];
                    SerialNumber[10] = inData[17];
                    SerialNumber[11] = inData[18];
                    SerialNumber[12] = inData[19];
                    SerialNumber[13] = inData[20];
                    SerialNumber[14] = inData[21];
                    SerialNumber[15] = inData[22];

                    // The name length is the length byte minus the 21 bytes of version and serial
                    // data, e.g. a length of 29 leaves 8 name bytes at 23–30. Bytes outside
                    // printable ASCII 32–126 are dropped, and a count of zero or less gives
                    // "----".
                    int nameCount = inData[1] - 2 - 3 - 16;
                    if (nameCount > 0)
                    {
                        for (int i = 0; i < nameCount; i++)
                        {
                            if (inData[23 + i] >= 32 && inData[23 + i] <= 126)
                                ProductName += Convert.ToChar(inData[23 + i]);
                        }
                    }
                    else
                    {
                        ProductName = "----";
                    }
                    // In swap-bit mode a V1 reply is always followed by a V2 request, and
                    // listeners get the V1 values in the meantime.
                    UsbComm.Send(new Byte[] { (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2 });
                    if (UpdateDel != null)
                        UpdateDel();
                    break;
                // V2 layout: byte 2 hardware, 3–4 application, 5–6 bootloader, 7–22 serial, and 23
                // onward the name. Its 1+2+2 version bytes keep the same 21-byte offset in the
                // name count.
                case (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2_REPLY:
                    HardwareVersion = new byte[1];
                    AppVersion = new byte[2];
                    BootloaderVer = new byte[2];
                    SerialNumber = new byte[16];
                    ProductName = "";

                    HardwareVersion[0] = inData[2];
                    AppVersion[0] = inData[3];
                    AppVersion[1] = inData[4];
                    BootloaderVer[0] = inData[5];
                    BootloaderVer[1] = inData[6];
                    SerialNumber[0] = inData[7];
                    SerialNumber[1] = inData[8];
                    SerialNumber[2] = inData[9];
                    SerialNumber[3] = inData[10];
                    SerialNumber[4] = inData[11];
                    SerialNumber[5] = inData[12];
                    SerialNumber[6] = inData[13];
                    SerialNumber[7] = inData[14];
                    SerialNumber[8] = inData[15];
                    SerialNumber[9] = inData[16];
                    SerialNumber[10] = inData[17];
                    SerialNumber[11] = inData[18];
                    SerialNumber[12] = inData[19];
                    SerialNumber[13] = inData[20];
                    SerialNumber[14] = inData[21];
                    SerialNumber[15] = inData[22];

                    nameCount = inData[1] - 2 - 3 - 16;
                    if (nameCount > 0)
                    {
                        for (int i = 0; i < nameCount; i++)
                        {
                            if (inData[23 + i] >= 32 && inData[23 + i] <= 126)
                                ProductName += Convert.ToChar(inData[23 + i]);
                        }
                    }
                    else
                    {
                        ProductName = "----";
                    }

                    if (UpdateDel != null)
                        UpdateDel();
                    break;
            }
        }

        private void parse_appMode_commnads(byte[] inData)
        {
            switch (inData[0])
            {
                case (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_REPLY:
                    // Once a V2 reply has been seen, V1 data is not stored and a V2 request is
                    // sent instead.
                    if (UseNewVersions)
                    {
                        UsbComm.Send(new Byte[] { (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2 });
                        break;
                    }
                    HardwareVersion = new byte[2];
                    AppVersion = new byte[3];
                    SerialNumber = new byte[16];
                    ProductName = "";

                    HardwareVersion[0] = inData[2];
                    HardwareVersion[1] = inData[3];
                    AppVersion[0] = inData[4];
                    AppVersion[1] = inData[5];
                    AppVersion[2] = inData[6];
                    SerialNumber[0] = inData[7];
                    SerialNumber[1] = inData[8];
                    SerialNumber[2] = inData[9];
                    SerialNumber[3] = inData[10];
                    SerialNumber[4] = inData[11];
                    SerialNumber[5] = inData[12];
                    SerialNumber[6] = inData[13];
                    SerialNumber[7] = inData[14];
                    SerialNumber[8] = inData[15];
                    SerialNumber[9] = inData[16];
                    SerialNumber[10] = inData[17];
                    SerialNumber[11] = inData[18];
                    SerialNumber[12] = inData[19];
                    SerialNumber[13] = inData[20];
                    SerialNumber[14] = inData[21];
                    SerialNumber[15] = inData[22];

                    int nameCount = inData[1] - 2 - 3 - 16;
                    if (nameCount > 0)
                    {
                        for (int i = 0; i < nameCount; i++)
                        {
                            if (inData[23 + i] >= 32 && inData[23 + i] <= 126)
                                ProductName += Convert.ToChar(inData[23 + i]);
                        }
                    }
                    else
                    {
                        ProductName = "----";
                    }
                    // V2 is requested only when the first application byte is above 1. Otherwise
                    // the V1 values stay, and this case never notifies listeners.
                    if(this.AppVersion[0] > 1)
                        UsbComm.Send(new Byte[] { (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2 });
                    break;
                case (byte)USB_Msg_Hdr.USB_MSG_GET_DEVICE_INFO_V2_REPLY:
                    // Later V1 replies now trigger V2 requests until the next connection event.
                    UseNewVersions = true;
                    HardwareVersion = new byte[1];
                    AppVersion = new byte[2];
                    BootloaderVer = new byte[2];
                    SerialNumber = new byte[16];
                    ProductName = "";
                    HardwareVersion[0] = inData[2];
                    AppVersion[0] = inData[3];
                    AppVersion[1] = inData[4];
                    BootloaderVer[0] = inData[5];
                    BootloaderVer[1] = inData[6];
                    SerialNumber[0] = inData[7];
                    SerialNumber[1] = inData[8];
                    SerialNumber[2] = inData[9];
                    SerialNumber[3] = inData[10];
                    SerialNumber[4] = inData[11];
                    SerialNumber[5] = inData[12];
                    SerialNumber[6] = inData[13];
                    SerialNumber[7] = inData[14];
                    SerialNumber[8] = inData[15];
                    SerialNumber[9] = inData[16];
                    SerialNumber[10] = inData[17];
                    SerialNumber[11] = inData[18];
                    SerialNumber[12] = inData[19];
                    SerialNumber[13] = inData[20];
                    SerialNumber[14] = inData[21];
                    SerialNumber[15] = inData[22];

                    nameCount = inData[1] - 2 - 3 - 16;
                    if (nameCount > 0)
                    {
                        for (int i = 0; i < nameCount; i++)
                        {
                            if (inData[23 + i] >= 32 && inData[23 + i] <= 126)
                                ProductName += Convert.ToChar(inData[23 + i]);
                        }
                    }
                    else
                    {
                        ProductName = "----";
                    }

                    if (UpdateDel != null)
                        UpdateDel();
                    break;
            }
        }

        private void parse_bootloaderMode_commnads(byte[] inData)
        {
            switch (inData[0])
            {
                // GET_VERSIONS layout: byte 2 hardware, 7–14 name, and 15–17 the application
                // version.
                case (byte)USBCommandsBootloader.GET_VERSIONS:
                    bool hasApp = true;
                    HardwareVersion = new byte[1];
                    SerialNumber = new byte[16];
                    ProductName = "";

                    HardwareVersion[0] = inData[2];
                    ProductName = "";
                    for (int i = 0; i < 8; i++)
                    {
                        if (inData[7 + i] >= 32 && inData[7 + i] <= 126)
                            ProductName += Convert.ToChar(inData[7 + i]);
                    }
                    // No printable name byte means no application is present, which also blocks
                    // RUN_APP below.
                    if (ProductName.Length == 0)
                    {
                        ProductName = "No App";
                        hasApp = false;
                    }
                    // One byte is kept when byte 17 is 0 or bytes 16 and 17 are both 255, e.g.
                    // 7,0,0 gives {7}. Otherwise two bytes are kept, e.g. 1,2,5 gives {1,2}.
                    if (inData[17] == 0 || (inData[16] == 255 && inData[17] == 255))
                    {
                        AppVersion = new byte[1];
                        AppVersion[0] = inData[15];
                    }
                    else
                    {
                        AppVersion = new byte[2];
                        AppVersion[0] = inData[15];
                        AppVersion[1] = inData[16];
                    }
                    // Moves the device from its bootloader into its application only outside
                    // recovery mode, outside an update, and when a name was found.
                    if (!RecoveryMode && !IsUpdating && hasApp)
                        UsbComm.Send(new byte[] { (byte)USBCommandsBootloader.RUN_APP, 0x00 });

                    if (UpdateDel != null)
                        UpdateDel();
                    break;
                case (byte)USBCommandsBootloader.UNKNOWN_MSG:
                    // Only the first UNKNOWN_MSG after Refresh starts the fallback; clearing the
                    // flag first prevents repeated requests.
                    if (lookForUnkwnMsg)
                    {
                        lookForUnkwnMsg = false;
                        UsbComm.Send(new byte[] { (byte)USBCommandsBootloader.GET_VERSIONS, 0x00 });
                    }

                    break;

                // Text-based layout: byte 2 hardware number, bytes 4–19 version text and bytes
                // 20–35 name. Only printable bytes of each are kept.
                case (byte)USBCommandsBootloader.GET_BOOTLOADER_VERSION_VER:
                    lookForUnkwnMsg = false;
                    newBlMsgStructRx = true;
                    string hVer = String.Format("{0}", inData[2]);
                    string appVer = ConvertByteArrayToString(inData, 4, 16); // Get app string
                    if (appVer == "")
                    {
                        // With no printable version text, byte 3 is used as a plain number.
                        appVer = String.Format("{0}", inData[3]);
                    }
                    string appName = ConvertByteArrayToString(inData, 20, 16); // Get App Name

                    UTF8Encoding enc = new UTF8Encoding();
                    // The hardware number is stored as its decimal text in UTF-8, e.g. a byte of 3
                    // gives "3".
                    HardwareVersion = enc.GetBytes(hVer);
                    ProductName = appName;
                    if (appName == "")
                        ProductName = "No App";

                    // Only the text after the first 'V' is kept, e.g. "App V1.4" gives "1.4".
                    // Without a 'V' the whole text is kept.
                    if (appVer.Contains('V'))
                    {
                        int start = appVer.IndexOf('V') + 1;
                        int len = appVer.Length - start;
                        string appNum = appVer.Substring(start, len);
                        AppVersion = enc.GetBytes(appNum);
                    }
                    else
                    {
                        AppVersion = enc.GetBytes(appVer);
                    }

                    // Unlike the other bootloader replies, this one never sends RUN_APP.
                    if (UpdateDel != null)
                        UpdateDel();
                    break;
                case (byte)USBCommandsBootloader.GET_APPLICATION_VERSION_VER:
                    lookForUnkwnMsg = false;
                    newBlMsgStructRx = true;
                    bool hasDevApp = true;
                    string devhVer = String.Format("{0}", inData[2]);
                    string devappVer = ConvertByteArrayToString(inData, 4, 16); // Get app string
                    if (devappVer == "")
                    {
                        // Reached only when none of bytes 4–19 is printable. Bytes 3 and 4 form a
                        // big-endian number when byte 4 is neither 0 nor 255, e.g. 0x01 and 0x05
                        // give "261"; otherwise byte 3 alone is used.
                        if (inData[4] > 0 && inData[4] != 0xFF)
                            devappVer = String.Format("{0}", (inData[3] << 8) | inData[4]);
                        else
                            devappVer = String.Format("{0}", inData[3]);
                    }
                    string devappName = ConvertByteArrayToString(inData, 20, 16); // Get App Name

                    UTF8Encoding dev_enc = new UTF8Encoding();
                    HardwareVersion = dev_enc.GetBytes(devhVer);
                    ProductName = devappName;
                    // An empty name also blocks RUN_APP below.
                    if (devappName == "")
                    {
                        ProductName = "No App";
                        hasDevApp = false;
                    }

                    if (devappVer.Contains('V'))
                    {
                        int start = devappVer.IndexOf('V') + 1;
                        int len = devappVer.Length - start;
                        string appNum = devappVer.Substring(start, len);
                        AppVersion = dev_enc.GetBytes(appNum);
                    }
                    else
                    {
                        AppVersion = dev_enc.GetBytes(devappVer);
                    }

                    if (!RecoveryMode && !IsUpdating && hasDevApp)
                        UsbComm.Send(new byte[] { (byte)USBCommandsBootloader.RUN_APP, 0x00 });

                    if (UpdateDel != null)
                        UpdateDel();
                    break;
            }
        }

        public static bool GetRecoveryMode()
        {
            return RecoveryMode;
        }

        /// <summary>
        /// Static, so it affects every Updater and applies from the next bootloader reply.
        /// </summary>
        public static void SetRecoveryMode(bool mode)
        {
            RecoveryMode = mode;
        }

        /// <summary>
        /// A start past the end gives "", and a length running past the end is cut short, e.g.
        /// start 20 and length 16 on a 30-byte array copy 10 bytes. A start equal to the array
        /// length copies nothing and gives "".
        /// </summary>
        private static string ConvertByteArrayToString(byte[] bArray, ushort startIndex, ushort length)
        {
            if (startIndex > bArray.Length)
                return "";

            if ((startIndex + length) > bArray.Length)
                length = (ushort)(bArray.Length - startIndex);

            byte[] tempBuffer = new byte[length];
            Array.Copy(bArray, startIndex, tempBuffer, 0, length);

            return ConvertByteArrayToString(tempBuffer);
        }

        private static string ConvertByteArrayToString(byte[] bArray)
        {
            string tempStr = "";
            foreach (byte b in bArray)
            {
                // Only printable ASCII 32–126 is kept. Other bytes, including zero padding, are
                // dropped without leaving gaps.
                if (b >= 32 && b <= 126)
                    tempStr += System.Convert.ToChar(b);
            }
            return tempStr;
        }
    }
}
