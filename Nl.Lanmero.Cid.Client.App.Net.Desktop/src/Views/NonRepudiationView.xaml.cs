/*
 * Takes a PIN in a PasswordBox and passes it to a NonRepudiationViewModel: each change hands over
 * the SecurePassword, the box is cleared when the view model raises PinChecked, and it is focused
 * whenever the view becomes visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class NonRepudiationView : UserControl
    {
        private NonRepudiationViewModel _nonRepudiationViewModel;
        
        public NonRepudiationView()
        {
            InitializeComponent();

            IsVisibleChanged += NonRepudiationView_IsVisibleChanged;
            // The view model arrives through DataContext after construction, so subscription waits
            // for this event.
            DataContextChanged += NonRepudiationView_DataContextChanged;
        }

        private void NonRepudiationView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Subscribe();
        }

        private void NonRepudiationView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((Boolean)e.NewValue)
            {
                // Focus is deferred to ContextIdle priority so it runs once the pending layout and
                // render work for the visibility change is done.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, (Action)(() =>
                {
                    Password.Focus();
                }));
            }
        }

        private void Subscribe()
        {
            // Only the first NonRepudiationViewModel seen is subscribed; later DataContext changes
            // are ignored, so PinChecked is never attached twice.
            if (_nonRepudiationViewModel == null)
            {
                _nonRepudiationViewModel = DataContext as NonRepudiationViewModel;
                if (_nonRepudiationViewModel != null)
                {
                    _nonRepudiationViewModel.PinChecked += _nonRepudiationViewModel_PinChecked;
                }
            }
        }

        private void _nonRepudiationViewModel_PinChecked(object sender, EventArgs args)
        {
            Password.Clear();
        }

        private void SelectAllPassword(object sender, RoutedEventArgs e)
        {
            (sender as PasswordBox)?.SelectAll();
        }
        
        private void PasswordOnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.SecurePassword cannot be data-bound, so each change hands a copy of the
            // PIN to the view model.
            if (_nonRepudiationViewModel != null)
                _nonRepudiationViewModel.Password = Password.SecurePassword;
        }

        private void PasswordOnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (passwordBox == null)
                return;

            // When the box lacks keyboard focus, the press is consumed and focus is set instead,
            // so the first click only focuses the box.
            if (!passwordBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                passwordBox.Focus();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the application's main window, not only this control.
            Application.Current.MainWindow.Close();
        }
    }
}
