/*
 * Code-behind that only loads this view's XAML layout, with no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class InsertUziCardView
    {
        public InsertUziCardView()
        {
            this.InitializeComponent();
        }
    }
}
