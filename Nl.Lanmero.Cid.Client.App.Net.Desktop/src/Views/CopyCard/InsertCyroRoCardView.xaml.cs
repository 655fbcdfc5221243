/*
 * Code-behind that only loads the XAML layout; the view has no logic.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class InsertCyroRoCardView
    {
        public InsertCyroRoCardView()
        {
            this.InitializeComponent();
        }
    }
}
