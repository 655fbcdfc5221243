/*
 * Code-behind that only loads this view's XAML layout; it holds no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class FinishedView
    {
        public FinishedView()
        {
            this.InitializeComponent();
        }
    }
}
