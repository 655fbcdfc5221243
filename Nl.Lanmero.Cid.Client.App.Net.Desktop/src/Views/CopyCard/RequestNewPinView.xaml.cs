/*
 * Passes text typed into two WPF password boxes to a RequestNewPinViewModel, because
 * PasswordBox.Password cannot be data-bound. When the data context changes, the view caches the
 * first such model it finds. The password-changed handlers then write Pin and ConfirmPin into that
 * cached instance.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class RequestNewPinView
    {
        private ViewModels.CopyCard.RequestNewPinViewModel? _viewModel;

        public RequestNewPinView()
        {
            this.InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            this.Subscribe();
        }

        private void Subscribe()
        {
            // Only the first matching model is kept; later DataContext changes do not replace it,
            // while a non-matching context leaves the field null so the next change tries again.
            if (this._viewModel != null) return;
            this._viewModel = this.DataContext as ViewModels.CopyCard.RequestNewPinViewModel;
            if (this._viewModel == null) return;
        }

        private void SelectAllPassword(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.PasswordBox passwordBox)
                return;
            passwordBox.SelectAll();
        }

        private void PinOnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // Requires a cached model; if none was ever set, this throws a NullReferenceException.
            this._viewModel!.Pin = ((System.Windows.Controls.PasswordBox)sender).Password;
        }

        private void ConfirmPinOnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            this._viewModel!.ConfirmPin = ((System.Windows.Controls.PasswordBox)sender).Password;
        }
    }
}
