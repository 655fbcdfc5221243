/*
 * Code-behind that only loads the XAML layout; the view has no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class SecureElementView
    {
        public SecureElementView()
        {
            this.InitializeComponent();
        }
    }
}
