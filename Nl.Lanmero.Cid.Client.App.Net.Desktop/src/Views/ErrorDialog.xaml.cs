using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    /// <summary>
    /// Modal error message of the copy-card wizard, with a link to the help page when one is given.
    /// </summary>
    public partial class ErrorDialog : Window
    {
        public ErrorDialog(string message, string helpUrl)
        {
            InitializeComponent();

            MessageText.Text = message;

            // Without a help page the link is left out.
            if (string.IsNullOrWhiteSpace(helpUrl))
            {
                HelpText.Visibility = Visibility.Collapsed;
            }
            else
            {
                HelpLink.NavigateUri = new Uri(helpUrl);
            }
        }

        private void HelpLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
