/*
 * Runs the main window of a device tool: four pages (About, Firmware, Configure, Support) chosen
 * from a top menu, plus up to six side buttons whose labels come from the current page. Menu
 * clicks go through MenuBtnSelection to LoadMainWindow, which puts the page into MainFrame,
 * relabels the side buttons from its GetSideButtons and recolours the menu. Side-button clicks are
 * routed by CurrentSelection to that page. Windows device-change messages start a USB connection
 * check, and a USB callback of type 0 retitles the window and reloads About. Page changes are
 * refused while the Updater page reports an update in progress.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Xml.Serialization;
using AmpPRO.Pages;
using System.Windows.Interop;

namespace AmpPRO
{
    public partial class MainWindow : Window
    {
        #region Global Vars
        /// <summary>
        /// Windows device-change message and event codes; WndProc reacts only to
        /// DBT_DEVNODES_CHANGED arriving in the wParam of WM_DEVICECHANGE.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219; // 537
        private const int DBT_DEVNODES_CHANGED = 0x0007; // 7
        private const int DBT_DEVICEARRIVAL = 0x8000;    // 32768

        /// <summary>
        /// Each page is created once in mainWindow_Loaded and reused on every visit, so whatever a
        /// page holds persists between navigations.
        /// </summary>
        Pages.About AboutPage;
        Pages.Configure ConfigurePage;
        Pages.Updater UpdaterPage;
        Pages.Support SupportPage;

        private string globalURL = " http://portal.example//aamp//aamp.php?";
        private string InstructionsURL = "http://www.vendor.example";
        private string licenceAgreementURL = "http://portal.example//aamp//aamp.php?app=2202&client=pc&message=license";

        /// <summary>
        /// Backgrounds for a highlighted and a plain side button; TextColor is the hex colour of
        /// highlighted labels, turned into a brush through bc at each use.
        /// </summary>
        string bgImg_hover = "Resources\\Images\\submenuitem_hover.png";
        string bgGreyImg = "Resources\\Images\\submenuitem_grey.png";
        string TextColor = "#0071AC";

        /// <summary>
        /// Index 0 to 5 maps to btnSideButton1 to btnSideButton6; built in mainWindow_Loaded, so
        /// LoadMainWindow must not run before that.
        /// </summary>
        System.Windows.Controls.Button[] SideButtons;
        enum MainWindows { About, Firmware, Support, Configure }
        /// <summary>
        /// Decides which page SideButton_Click forwards to; only LoadMainWindow sets it, and only
        /// when no update is running.
        /// </summary>
        private MainWindows CurrentSelection;

        BrushConverter bc;

        SplashWindow splashScreen;

        public List<System.Windows.Controls.ProgressBar> pBarList;

        /// <summary>
        /// The single device object, handed to the Configure page when the window loads.
        /// </summary>
        public AmpPRODev.AmpPRODevice AmpProDev;

        #endregion

        #region UI handling

        /// <summary>
        /// The hook needs the window handle, which exists only from this point on; afterwards
        /// WndProc sees every message sent to this window.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Every WM_DEVICECHANGE is marked handled, whatever its event code, and zero is
                // returned for it.
                case WM_DEVICECHANGE:
                    // Check if device was attached or removed
                    if (((int)wParam) == DBT_DEVNODES_CHANGED)
                    {
                        USB.UsbComm.CheckForConnectionFromList();
                    }
                    handled = true;
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// The splash shows before the XAML is built and stays up until mainWindow_Loaded finishes.
        /// About starts highlighted to match the page Loaded will open, and all side buttons start
        /// hidden, blank and grey.
        /// </summary>
        public MainWindow()
        {
            splashScreen = new SplashWindow();
            splashScreen.Show();
            bc = new BrushConverter();
            InitializeComponent();
            btnConfigure.Background = FillBackground("Resources\\Images\\configure.png");
            btnAbout.Background = FillBackground("Resources\\Images\\about_hover.png");
            btnFirmware.Background = FillBackground("Resources\\Images\\firmware.png");
            btnSupport.Background = FillBackground("Resources\\Images\\support.png");
            TopBar.Background = FillBackground("Resources\\Images\\topbar_bg.png");
            BottomBar.Background = FillBackground("Resources\\Images\\bottombar_bg.png");

            maingrid.Background = FillBackground("Resources\\Images\\menuslider_bg.png");

            lblAbout.Foreground = (Brush)bc.ConvertFrom(TextColor);

            SetAllSideButtonsVisibility(false);
            SetAllSideButtonsDefaultTextColor();

        }


        /// <summary>
        /// Called from mainWindow_Loaded on the UI thread, so the one-second sleep holds the window
        /// and splash for that long.
        /// </summary>
        public void StartSilentAppUpdateCheck()
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                // Starts updater.exe from the current directory and closes only the process
                // handle, without waiting for it to exit. Any exception, such as a missing file,
                // is logged as a failed check without its message.
                System.Diagnostics.Process.Start(Environment.CurrentDirectory + "\\updater.exe", "/checknow -minuseractions").Close();
                WriteToLog("App Checked for Updates.");
            }
            catch
            {
                WriteToLog("App Update Check Failed.");
            }
        }

        private void mainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WriteToLog("   ================================***=========================================   ");
            WriteToLog("AmpPRO App started.");

            // Order matters here: SideButtons must exist before LoadMainWindow indexes it, the USB
            // callback is registered before the first connection check, and UpdaterPage is built
            // before AboutPage, which takes it.
            SideButtons = new System.Windows.Controls.Button[] {btnSideButton1,btnSideButton2,btnSideButton3,btnSideButton4,btnSideButton5,btnSideButton6,};
            USB.UsbComm.AddDelegate(new USB.UsbComm.UsbUpdate(UsbUpdate));
            AmpProDev = new AmpPRODev.AmpPRODevice();
            ConfigurePage = new Configure(AmpProDev);
            UpdaterPage = new Updater();
            SupportPage = new Support();
            AboutPage = new About(UpdaterPage);

            USB.UsbComm.CheckForConnectionFromList();
            CurrentSelection = MainWindows.About;
            LoadMainWindow(CurrentSelection);
            StartSilentAppUpdateCheck();
            // The splash closes last, after the update check has been started.
            splashScreen.Close();
        }

        /// <summary>
        /// Only type 0 is acted on; inData is ignored. BeginInvoke queues the UI work on the
        /// window's dispatcher, because WPF controls may only be touched from their own thread.
        /// </summary>
        void UsbUpdate(byte type, byte[] inData)
        {
            if (type == 0)
            {
                this.Dispatcher.BeginInvoke(new Action(() => { UpdateUiInThread(UpdateType.System, 0); }));
            }
        }

        enum UpdateType { System, Updater, APDev }

        /// <summary>
        /// Both connection states retitle the window and reload About, so a plug or unplug always
        /// returns to that page unless an update is running, in which case only the title changes.
        /// </summary>
        private void UpdateUiInThread(UpdateType type, int value)
        {
            if(type == UpdateType.System)
            {
                if (USB.UsbComm.IsConnected())
                {
                    this.Title = "AmpPRO - Connected";
                    LoadMainWindow(MainWindows.About);
                }
                else
                {
                    this.Title = "AmpPRO - Disconnected";
                    LoadMainWindow(MainWindows.About);
                }
            }
        }

        /// <summary>
        /// The clicked button is highlighted before the page is told, so the page's handler runs
        /// with the new highlight already shown.
        /// </summary>
        private void SideButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = (Button)sender;
                SetAllSideButtonsDefaultTextColor();
                btn.Background = FillBackground(bgImg_hover);
                btn.Foreground = (Brush)bc.ConvertFrom(TextColor);
                // About and Firmware always get 1, whichever side button was pressed; Configure
                // and Support get the button's label and have their Content put back into
                // MainFrame.
                switch (CurrentSelection)
                {
                    case MainWindows.About:
                        AboutPage.SideButtonClick(1);
                        break;
                    case MainWindows.Configure:
                        ConfigurePage.Refresh();
                        ConfigurePage.SideButtonClick((string)btn.Content);
                        MainFrame.Children.Clear();
                        MainFrame.Children.Add(ConfigurePage.Content);
                        break;
                    case MainWindows.Support:
                        SupportPage.SideButtonClick((string)btn.Content);
                        MainFrame.Children.Clear();
                        MainFrame.Children.Add(SupportPage.Content);
                        break;
                    case MainWindows.Firmware:
                        UpdaterPage.SideButtonClick(1);
                        break;
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine("SideClicked exception");
                // The page did not change, so no side button stays highlighted.
                SetAllSideButtonsDefaultTextColor();
                MessageBox.Show(ex.Message, "AmpPRO");
            }
        }
        /// <summary>
        /// The update check here and again in LoadMainWindow means a menu click during an update
        /// does nothing at all.
        /// </summary>
        private void MenuBtnSelection(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;

            if(UpdaterPage != null)
            {
                if(UpdaterPage.UpdateInProgress())
                {
                    return;
                }
            }

            MainWindows win;
            // Buttons are matched by their XAML name; any other name falls back to About.
            switch (btn.Name)
            {
                case "btnAbout": win = MainWindows.About; break;
                case "btnFirmware": win = MainWindows.Firmware; break;
                case "btnConfigure": win = MainWindows.Configure; break;
                case "btnSupport": win = MainWindows.Support; break;
                default: win = MainWindows.About; break;
            }
            LoadMainWindow(win);
        }
        /// <summary>
        /// Shows the page for sel, then rebuilds the side buttons from its labels. Example: a page
        /// returning two labels makes buttons 1 and 2 visible, both grey; a single label shows
        /// button 1 highlighted. A page must return at most six labels, as SideButtons has six
        /// slots.
        /// </summary>
        private void LoadMainWindow(MainWindows sel)
        {
            string[] sideButtons = null;

            if (UpdaterPage != null)
            {
                if (UpdaterPage.UpdateInProgress())
                {
                    return;
                }
            }
            // Set only after the update check, so a refused change leaves routing on the old page.
            CurrentSelection = sel;

            // About and Firmware are added as elements themselves, while Support and Configure add
            // their Content.
            switch (sel)
            {
                case MainWindows.About:
                    AboutPage.Refresh();
                    MainFrame.Children.Clear();
                    MainFrame.Children.Add(AboutPage);
                    sideButtons = AboutPage.GetSideButtons();
                    break;
                case MainWindows.Firmware:
                    UpdaterPage.Refresh();
                    MainFrame.Children.Clear();
                    MainFrame.Children.Add(UpdaterPage);
                    sideButtons = UpdaterPage.GetSideButtons();
                    break;
                case MainWindows.Support:
                    MainFrame.Children.Clear();
                    MainFrame.Children.Add(SupportPage.Content);
                    sideButtons = SupportPage.GetSideButtons();
                    break;
                case MainWindows.Configure:
                    ConfigurePage.Refresh();
                    MainFrame.Children.Clear();
                    MainFrame.Children.Add(ConfigurePage.Content);
                    sideButtons = ConfigurePage.GetSideButtons();
                    break;
            }
            ChangeMenuItemAndSubMenuItem(sel);
            // Visibility reset first hides everything and blanks every label. Only the entries
            // this page returns are shown again. A sole side button is highlighted as the page
            // shown; with several, none is until one is clicked.
            SetAllSideButtonsVisibility(false);
            SetAllSideButtonsDefaultTextColor();
            if (sideButtons != null)
            {
                for (int i = 0; i < sideButtons.Length; i++)
                {
                    SideButtons[i].Visibility = Visibility.Visible;
                    SideButtons[i].Content = sideButtons[i];
                    if (sideButtons.Length == 1)
                    {
                        SideButtons[i].Background = FillBackground(bgImg_hover);
                        SideButtons[i].Foreground = (Brush)bc.ConvertFrom(TextColor);
                    }
                }
            }
        }
        #endregion

        #region Common Tasks
        
        /// <summary>
        /// Appends one timestamped line to log.txt in the current directory, creating the file if
        /// absent; the file is opened and closed on each call.
        /// </summary>
        private void WriteToLog(string logLine)
        {
            using (StreamWriter logObj = File.AppendText(Directory.GetCurrentDirectory() + "\\log.txt")) // open the log file
            {
                logObj.WriteLine(DateTime.Now.ToString() + " " + logLine); // write the new line with date and time
                logObj.Close();
            }
        }
        /// <summary>
        /// Each call builds a new brush and image, so no two controls share one.
        /// </summary>
        public ImageBrush FillBackground(string relativePath)
        {
            ImageBrush myBrush = new ImageBrush();
            myBrush.ImageSource = new BitmapImage(new Uri(relativePath, UriKind.RelativeOrAbsolute));
            return myBrush;
        }

        /// <summary>
        /// The path must be absolute; a relative path makes the Uri constructor throw
        /// UriFormatException.
        /// </summary>
        private BitmapImage SetImage(string relativePath)
        {
            return new BitmapImage(new Uri(relativePath, UriKind.Absolute));
        }

        #endregion

        #region Sub Menu Handling
        /// <summary>
        /// Button 1 is shown alone; for buttons 2 to 6 the separator numbered one lower is shown
        /// too, so a separator sits above each button after the first. Numbers outside 1 to 6
        /// change nothing.
        /// </summary>
        private void ChangeButtonContent(byte number, string content)
        {
            switch (number)
            {
                case 1:
                    btnSideButton1.Visibility = Visibility.Visible;
                    btnSideButton1.Content = content;
                    break;
                case 2:
                    SideSeparator1.Visibility = Visibility.Visible;
                    btnSideButton2.Visibility = Visibility.Visible;
                    btnSideButton2.Content = content;
                    break;
                case 3:
                    SideSeparator2.Visibility = Visibility.Visible;
                    btnSideButton3.Visibility = Visibility.Visible;
                    btnSideButton3.Content = content;
                    break;
                case 4:
                    SideSeparator3.Visibility = Visibility.Visible;
                    btnSideButton4.Visibility = Visibility.Visible;
                    btnSideButton4.Content = content;
                    break;
                case 5:
                    SideSeparator4.Visibility = Visibility.Visible;
                    btnSideButton5.Visibility = Visibility.Visible;
                    btnSideButton5.Content = content;
                    break;
                case 6:
                    SideSeparator5.Visibility = Visibility.Visible;
                    btnSideButton6.Visibility = Visibility.Visible;
                    btnSideButton6.Content = content;
                    break;
            }
        }

        /// <summary>
        /// Also blanks every label, so a later true leaves six visible but empty buttons.
        /// </summary>
        private void SetAllSideButtonsVisibility(bool value)
        {
            btnSideButton1.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton1.Content = "";
            btnSideButton2.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton2.Content = "";
            btnSideButton3.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton3.Content = "";
            btnSideButton4.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton4.Content = "";
            btnSideButton5.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton5.Content = "";
            btnSideButton6.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            btnSideButton6.Content = "";
            SideSeparator1.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            SideSeparator2.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            SideSeparator3.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            SideSeparator4.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            SideSeparator5.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Resets all six to the grey background and black text, removing any highlight.
        /// </summary>
        private void SetAllSideButtonsDefaultTextColor()
        {
            btnSideButton1.Background = FillBackground(bgGreyImg);
            btnSideButton1.Foreground = System.Windows.Media.Brushes.Black;
            btnSideButton2.Background = FillBackground(bgGreyImg);
            btnSideButton2.Foreground = System.Windows.Media.Brushes.Black;
            btnSideButton3.Background = FillBackground(bgGreyImg);
            btnSideButton3.Foreground = System.Windows.Media.Brushes.Black;
            btnSideButton4.Background = FillBackground(bgGreyImg);
            btnSideButton4.Foreground = System.Windows.Media.Brushes.Black;
            btnSideButton5.Background = FillBackground(bgGreyImg);
            btnSideButton5.Foreground = System.Windows.Media.Brushes.Black;
            btnSideButton6.Background = FillBackground(bgGreyImg);
            btnSideButton6.Foreground = System.Windows.Media.Brushes.Black;
        }

        /// <summary>
        /// Exactly one of the four menu buttons gets its hover image and TextColor label; the other
        /// three get plain images and black labels. Other values of win change nothing.
        /// </summary>
        private void ChangeMenuItemAndSubMenuItem(MainWindows win)
        {

            string configureHoverImage = "Resources\\Images\\configure_hover.png";
            string configureImage = "Resources\\Images\\configure.png";
            string aboutHoverImage = "Resources\\Images\\about_hover.png";
            string aboutImage = "Resources\\Images\\about.png";
            string supportHoverImage = "Resources\\Images\\support_hover.png";
            string supportImage = "Resources\\Images\\support.png";
            string firmwareImage = "Resources\\Images\\firmware.png";
            string firmwareHoverImage = "Resources\\Images\\firmware_hover.png";

            if (win == MainWindows.Configure)
            {
                btnConfigure.Background = FillBackground(configureHoverImage);
                btnFirmware.Background = FillBackground(firmwareImage);
                btnAbout.Background = FillBackground(aboutImage);
                btnSupport.Background = FillBackground(supportImage);

                lblConfigure.Foreground = (Brush)bc.ConvertFrom(TextColor);
                lblFirmware.Foreground = System.Windows.Media.Brushes.Black;
                lblAbout.Foreground = System.Windows.Media.Brushes.Black;
                lblSupport.Foreground = System.Windows.Media.Brushes.Black;

                // Only the Configure branch greys the side buttons here; LoadMainWindow greys them
                // again right after for every page.
                SetAllSideButtonsDefaultTextColor();
            }
            else if (win == MainWindows.Firmware)
            {
                btnConfigure.Background = FillBackground(configureImage);
                btnFirmware.Background = FillBackground(firmwareHoverImage);
                btnAbout.Background = FillBackground(aboutImage);
                btnSupport.Background = FillBackground(supportImage);

                lblConfigure.Foreground = System.Windows.Media.Brushes.Black;
                lblFirmware.Foreground = (Brush)bc.ConvertFrom(TextColor);
                lblAbout.Foreground = System.Windows.Media.Brushes.Black;
                lblSupport.Foreground = System.Windows.Media.Brushes.Black;
            }
            else if (win == MainWindows.About)
            {
                btnAbout.Background = FillBackground(aboutHoverImage);
                btnFirmware.Background = FillBackground(firmwareImage);
                btnConfigure.Background = FillBackground(configureImage);
                btnSupport.Background = FillBackground(supportImage);

                lblAbout.Foreground = (Brush)bc.ConvertFrom(TextColor);
                lblConfigure.Foreground = System.Windows.Media.Brushes.Black;
                lblFirmware.Foreground = System.Windows.Media.Brushes.Black;
                lblSupport.Foreground = System.Windows.Media.Brushes.Black;

            }
            else if (win == MainWindows.Support)
            {
                btnConfigure.Background = FillBackground(configureImage);
                btnFirmware.Background = FillBackground(firmwareImage);
                btnAbout.Background = FillBackground(aboutImage);
                btnSupport.Background = FillBackground(supportHoverImage);

                lblSupport.Foreground = (Brush)bc.ConvertFrom(TextColor);
                lblAbout.Foreground = System.Windows.Media.Brushes.Black;
                lblFirmware.Foreground = System.Windows.Media.Brushes.Black;
                lblConfigure.Foreground = System.Windows.Media.Brushes.Black;
            }
        }

        #endregion


    }
}
