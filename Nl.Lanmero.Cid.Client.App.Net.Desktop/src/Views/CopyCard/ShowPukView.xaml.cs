/*
 * Code-behind for a WPF view that keeps a reference to its ShowPukViewModel, taken from the
 * DataContext whenever it changes.
 */
namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views.CopyCard
{
    public partial class ShowPukView
    {
        private ViewModels.CopyCard.ShowPukViewModel? _viewModel;

        public ShowPukView()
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
            // Set once: after a match, later changes are ignored; a non-matching context leaves
            // the field null, so the next change retries.
            if (this._viewModel != null) return;
            this._viewModel = this.DataContext as ViewModels.CopyCard.ShowPukViewModel;
            if (this._viewModel == null) return;
        }
    }
}
