/*
 * Defines the WPF application object, which adds nothing to the base Application.
 */
using System.Windows;

namespace AmpPRO
{
    public partial class App : Application
    {
        /// <summary>
        /// Empty, so the base Application constructor does all the setup.
        /// </summary>
        public App()
        {
        }
    }
}
