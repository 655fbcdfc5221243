/*
 * Code-behind that only loads the view's XAML; it holds no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class DiagnoseView
    {
        public DiagnoseView()
        {
            this.InitializeComponent();
        }
    }
}
