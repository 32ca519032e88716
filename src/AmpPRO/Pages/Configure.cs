/*
 * Chooses the page shown for device configuration. The options page is created lazily, once per
 * instance. When it is created, its Dispatch_USB_updateUI is registered with the device so USB
 * updates reach it. The constructor, Refresh and a side-button click all reselect Content: the
 * options page when the device reports the options module, otherwise a blank page.
 */
using AmpPRO.ConfigurePages;
using AmpPRODev;
using System.Collections.Generic;
using System.Windows;

namespace AmpPRO.Pages
{
    class Configure
    {
        /// <summary>
        /// Page to display. It is reassigned by Refresh and by side-button clicks, so callers
        /// should read it after either.
        /// </summary>
        public UIElement Content;
        AmpPRODevice APDev;
        AP4_Options_Page AP4OptionsPage;

        public Configure(AmpPRODevice devRef)
        {
            APDev = devRef;

            Content = new BlankPage();

            if (APDev.isModuleAvailable(AmpPRODevice.APModules.AP4OptionsMod))
            {
                if(AP4OptionsPage == null)
                {
                    AP4OptionsPage = new AP4_Options_Page(APDev);
                    APDev.RegisterUIUpdateDelegate(new AmpPRODevice.APUpdate(AP4OptionsPage.Dispatch_USB_updateUI));
                }

                Content = AP4OptionsPage;
            }

            // When the module is present the page was just created above, so this Refresh takes
            // its else branch and calls UpdateUI_UserAction once.
            Refresh();
        }

        public void Refresh()
        {
            if(APDev.isModuleAvailable(AmpPRODevice.APModules.AP4OptionsMod))
            {
                if (AP4OptionsPage == null)
                {
                    AP4OptionsPage = new AP4_Options_Page(APDev);
                    APDev.RegisterUIUpdateDelegate(new AmpPRODevice.APUpdate(AP4OptionsPage.Dispatch_USB_updateUI));
                }
                else
                {
                    AP4OptionsPage.UpdateUI_UserAction();
                }

                Content = AP4OptionsPage;
            }
            else
            {
                // A new blank page is made on each call while the module is absent. The options
                // page instance is kept for when the module reports again.
                Content = new BlankPage();
            }


        }

        public string[] GetSideButtons()
        {
            List<string> sButtons = new List<string>();
           
            if (APDev.isModuleAvailable(AmpPRODevice.APModules.AP4OptionsMod))
            {
                sButtons.Add("AP4 Options");
            }             

            // With no module, a single "Connect Module" entry is returned, which SideButtonClick
            // ignores.
            if (sButtons.Count == 0)
                sButtons.Add("Connect Module");

            return sButtons.ToArray();
        }

        public void SideButtonClick(string btnName)
        {
            System.Console.WriteLine("Configure: Button " + btnName + " clicked");

            // Module availability is not rechecked here. Any other name leaves Content unchanged.
            if (btnName == "AP4 Options")
            {
                if (AP4OptionsPage == null)
                {
                    AP4OptionsPage = new AP4_Options_Page(APDev);
                    APDev.RegisterUIUpdateDelegate(new AmpPRODevice.APUpdate(AP4OptionsPage.Dispatch_USB_updateUI));
                }
                else
                {
                    AP4OptionsPage.UpdateUI_UserAction();
                }

                Content = AP4OptionsPage;
            }
        }
    }
}
