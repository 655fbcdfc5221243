/*
 * Code-behind that only loads this XAML layout; it holds no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class CopyCardBaseView
    {
        public CopyCardBaseView()
        {
            this.InitializeComponent();
        }
    }
}
