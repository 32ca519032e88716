using System.Windows.Controls;

namespace AmpPRO.ConfigurePages
{
    /// <summary>
    /// Shown by Configure while the device reports no AP4 options module.
    /// </summary>
    public class BlankPage : UserControl
    {
    }
}
