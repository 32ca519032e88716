using System.Windows;

namespace AmpPRO
{
    public class App : Application
    {
        public App()
        {
        }
    }
}
