/*
 * Code-behind of the copy-card PIN step: it holds the first EnterPinViewModel set as DataContext
 * and copies each PasswordBox change into that model's Pin.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class EnterPinView
    {
        private ViewModels.CopyCard.EnterPinViewModel _viewModel;

        public EnterPinView()
        {
            this.InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Only the first matching view model is kept; until one arrives, the field is null and
            // typed PIN changes go nowhere.
            if (this._viewModel != null) return;
            this._viewModel = this.DataContext as ViewModels.CopyCard.EnterPinViewModel;
        }

        /// <summary>
        /// Selecting all the characters lets a retyped PIN overwrite the previous one.
        /// </summary>
        private void SelectAllPassword(object sender, System.Windows.RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.PasswordBox)?.SelectAll();
        }

        private void PinOnPasswordChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            // PasswordBox.SecurePassword cannot be data-bound, so each change hands a copy of the
            // PIN to the view model.
            if (this._viewModel != null)
                this._viewModel.Pin = this.Pin.SecurePassword;
        }
    }
}
