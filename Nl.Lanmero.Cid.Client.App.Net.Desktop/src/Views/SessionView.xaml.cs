namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class SessionView
    {
        public SessionView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Accept and Reject are methods, not commands, so the buttons call them on the bound view
        /// model directly.
        /// </summary>
        private void AcceptButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as ViewModels.SessionViewModel)?.Accept();
        }

        private void RejectButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as ViewModels.SessionViewModel)?.Reject();
        }
    }
}
