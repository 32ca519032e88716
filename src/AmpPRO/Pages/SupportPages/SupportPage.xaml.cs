using System.Windows.Controls;

namespace AmpPRO.Pages.SupportPages
{
    /// <summary>
    /// Interaction logic for SupportPage.xaml
    /// </summary>
    public partial class SupportPage : UserControl
    {
        public SupportPage()
        {
            InitializeComponent();
        }
    }
}
