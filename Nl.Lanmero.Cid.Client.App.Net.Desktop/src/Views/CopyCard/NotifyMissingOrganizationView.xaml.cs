/*
 * Code-behind that only loads the view's XAML markup, with no logic of its own.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class NotifyMissingOrganizationView
    {
        public NotifyMissingOrganizationView()
        {
            this.InitializeComponent();
        }
    }
}
