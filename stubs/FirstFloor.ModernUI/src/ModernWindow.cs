// Stand-in for ModernWindow of ModernUI for WPF (package ModernUI.WPF, not served by the registry):
// the app's main window derives from it and uses only what Window offers. Plain Window here,
// without the Modern UI chrome.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://firstfloorsoftware.com/ModernUI", "FirstFloor.ModernUI.Windows.Controls")]

namespace FirstFloor.ModernUI.Windows.Controls
{
    /// <summary>
    /// A window with the Modern UI look in the real package; a plain WPF window here.
    /// </summary>
    public class ModernWindow : Window
    {
    }
}
