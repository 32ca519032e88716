/*
 * Shows the connected device's software version, hardware version and name, taken from an Updater.
 * The constructor registers NewUpdaterInfo with the Updater's notification list. Each time the
 * Updater finishes parsing a device reply or handles a connection change, the latest values are
 * read from it and queued onto the UI thread, where they are stored and Refresh formats them into
 * the three labels.
 */
using System;
using System.Text;

using System.Windows;
using System.Windows.Controls;

using System.Windows.Threading;

namespace AmpPRO.Pages
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Source of every shown value; Refresh leaves all labels untouched while this is null.
        /// </summary>
        private Updater updaterMod;
        private string productName = "";
        private byte[] appVerArry;
        private byte[] HwVerArry;
        /// <summary>
        /// Mirrors Updater.GetIfNewMsgStruct. When true, both version arrays hold UTF-8 text rather
        /// than numeric bytes.
        /// </summary>
        private bool UseNewMsgStruct;

        public About(Updater updaterRef)
        {
            InitializeComponent();
            updaterMod = updaterRef;
            updaterMod.AddDelegate(new Updater.UpdaterUpdate(NewUpdaterInfo));
            // No callback has run yet, so both version arrays are null and the version labels are
            // cleared.
            Refresh();
        }

        public void Refresh()
        {
            if(updaterMod != null)
            {
                // Numeric software versions: three bytes show as two-digit fields, e.g. {1,2,3}
                // gives "01.02.03". Two bytes are read big-endian, e.g. {0x02,0x10} gives "528".
                // One byte shows as is, and any other length, including empty, shows "xx".
                if (appVerArry != null)
                {
                    // Text versions are decoded whatever their length. This test comes first
                    // because a three-byte text such as "1.2" would otherwise be formatted as
                    // three numbers.
                    if (UseNewMsgStruct)
                    {
                        UTF8Encoding enc = new UTF8Encoding();
                        lblSoftwareVersion.Content = enc.GetString(appVerArry);
                    }
                    else if (appVerArry.Length == 3)
                        lblSoftwareVersion.Content = String.Format("{0:D2}.{1:D2}.{2:D2}", appVerArry[0], appVerArry[1], appVerArry[2]);
                    else if (appVerArry.Length == 2)
                        lblSoftwareVersion.Content = String.Format("{0}", (appVerArry[0] << 8) + appVerArry[1]);
                    else if (appVerArry.Length == 1)
                        lblSoftwareVersion.Content = String.Format("{0}", appVerArry[0]);
                    else
                        lblSoftwareVersion.Content = "xx";
                }
                else
                {
                    lblSoftwareVersion.Content = "";
                }

                // Numeric hardware versions: two bytes show as two-digit fields, e.g. {1,5} gives
                // "01.05". One byte shows as is, other lengths show "xx", and null clears the
                // label.
                if (HwVerArry != null)
                {
                    if (UseNewMsgStruct)
                    {
                        UTF8Encoding enc = new UTF8Encoding();
                        lblHardwareVersion.Content = enc.GetString(HwVerArry);
                    }
                    else if (HwVerArry.Length == 2)
                        lblHardwareVersion.Content = String.Format("{0:D2}.{1:D2}", HwVerArry[0], HwVerArry[1]);
                    else if (HwVerArry.Length == 1)
                        lblHardwareVersion.Content = String.Format("{0}", HwVerArry[0]);
                    else
                        lblHardwareVersion.Content = "xx";
                }
                else
                {
                    lblHardwareVersion.Content = "";
                }

                // A null name clears the label instead of leaving the previous name showing.
                if (productName != null)
                {
                    lblSoftwareName.Content = productName;
                }
                else
                {
                    lblSoftwareName.Content = "";
                }
            }
        }

        /// <summary>
        /// This runs from Updater's USB handling, so the values are copied here and handed to the
        /// UI thread through the Dispatcher, which stores them together and updates the labels. A
        /// Refresh on the UI thread therefore never sees the fields of two different callbacks.
        /// </summary>
        public void NewUpdaterInfo()
        {
            byte[] appVer = updaterMod.GetAppVersion();
            byte[] hwVer = updaterMod.GetHardwareVersion();
            string name = updaterMod.GetProductName();
            bool newMsgStruct = updaterMod.GetIfNewMsgStruct();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                appVerArry = appVer;
                HwVerArry = hwVer;
                productName = name;
                UseNewMsgStruct = newMsgStruct;
                Refresh();
            }));
        }
        
        /// <summary>
        /// One side entry only; SideButtonClick ignores whatever index it is given.
        /// </summary>
        public string[] GetSideButtons()
        {
            string[] sButtons = { "My AmpPRO" };
            return sButtons;
        }

        public void SideButtonClick(int btnNum)
        {

        }
    }
}
