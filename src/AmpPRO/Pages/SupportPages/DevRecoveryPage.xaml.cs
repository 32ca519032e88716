using System.Windows;
using System.Windows.Controls;

namespace AmpPRO.Pages.SupportPages
{
    /// <summary>
    /// Interaction logic for DevRecoveryPage.xaml
    /// </summary>
    public partial class DevRecoveryPage : UserControl
    {
        public DevRecoveryPage()
        {
            InitializeComponent();
            // The box shows the stored recovery mode only when the page is built.
            chkRecoveryMode.IsChecked = Updater.GetRecoveryMode();
        }

        private void chkRecoveryMode_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; comparing with true turns null into false.
            Updater.SetRecoveryMode(chkRecoveryMode.IsChecked == true);
        }
    }
}
