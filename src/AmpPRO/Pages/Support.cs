/*
 * Holds two pages made once at construction and switches Content between them by side-button name.
 * Refresh does nothing, and an unknown name leaves Content as it is.
 */
using AmpPRO.Pages.SupportPages;
using System.Windows;
using System.Windows.Controls;

namespace AmpPRO.Pages
{
    class Support
    {
        public UIElement Content;
        private SupportPage SupportPg;
        private DevRecoveryPage DeviceRecoveryPage;

        public Support()
        {
            SupportPg = new SupportPage();
            DeviceRecoveryPage = new DevRecoveryPage();
            this.Content = SupportPg;
            Refresh();
        }

        public void Refresh()
        {
            //Empty
        }

        public string[] GetSideButtons()
        {
            // These names must match the strings compared in SideButtonClick.
            string[] sButtons = { "Support" , "Device Recovery" };
            return sButtons;
        }

        public void SideButtonClick(string btnName)
        {
            if(btnName == "Support")
                this.Content = SupportPg;
            else if (btnName == "Device Recovery")
                this.Content = DeviceRecoveryPage;
        }
    }
}
