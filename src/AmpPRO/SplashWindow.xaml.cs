/*
 * Shows a splash picture once the window has loaded, loading it from a relative image path and
 * stretching it across the image control defined in the XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AmpPRO
{
    /// <summary>
    /// Interaction logic for SplashWindow.xaml
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            splashimage.Source = new BitmapImage(new Uri(@"Images/Splash.jpg", UriKind.Relative));
            // Fill ignores the aspect ratio, so the picture is distorted when its proportions
            // differ from the control's.
            splashimage.Stretch = Stretch.Fill;
        }
    }
}
