/*
 * Runs the main window together with a notification-area icon. The constructor loads the
 * configured culture, builds the XAML, parks the window 20 pixels in from the bottom-right of the
 * work area and wraps a new tray icon and its context menu in an IconViewModel. On the first
 * activation whose DataContext is a MainViewModel, the window subscribes to that view model, whose
 * events then show or hide the window and start or stop the icon animation.
 */
using FirstFloor.ModernUI.Windows.Controls;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Properties;
using CommonServiceLocator;
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Size = System.Drawing.Size;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Views
{
    public partial class MainView : ModernWindow
    {
        /// <summary>
        /// Taken from DataContext on activation rather than in the constructor; it stays null until
        /// an activation finds a MainViewModel.
        /// </summary>
        private MainViewModel _mainViewModel;
        /// <summary>
        /// Created in ToNotificationArea during construction, so it is set before any view model
        /// handler can run.
        /// </summary>
        private IconViewModel _iconViewModel;

        /// <summary>
        /// With a null class name, FindWindow matches a top-level window by title alone and returns
        /// IntPtr.Zero when no window has that title.
        /// </summary>
        [DllImport("USER32.DLL", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public MainView()
        {
            // Runs before InitializeComponent so strings looked up through StringResources
            // afterwards use the configured culture.
            SetCulture();
            InitializeComponent();
            // Relies on Width and Height, which are known only after InitializeComponent.
            SetLocation();
            ToNotificationArea();
            Activated += OnActivated;
        }

        private void OnActivated(object sender, EventArgs eventArgs)
        {
            // Activated fires each time the window gains focus; Subscribe guards itself so the
            // handlers are attached only once.
            Subscribe();
        }

        private void Subscribe()
        {
            // Once a view model is held, later activations do nothing; if DataContext is not yet a
            // MainViewModel, the next activation tries again.
            if (_mainViewModel == null)
            {
                _mainViewModel = DataContext as MainViewModel;
                if (_mainViewModel != null)
                {
                    _mainViewModel.Enabled += MainViewModelEnabled;
                    _mainViewModel.Disabled += MainViewModelDisabled;
                    _mainViewModel.TransactionSubmitted += _mainViewModel_TransactionSubmitted;
                    _mainViewModel.TransactionFinished += _mainViewModel_TransactionFinished;
                    _mainViewModel.TransactionCancelled += _mainViewModel_TransactionCancelled;
                    _mainViewModel.CloseRequested += OnCloseRequested;
                }
            }
        }

        private void OnCloseRequested(object sender, EventArgs eventArgs)
        {
            _iconViewModel.Close();
        }

        private void _mainViewModel_TransactionCancelled(object sender, EventArgs eventArgs)
        {
            _iconViewModel.DeactivateAnimation();
        }

        private void _mainViewModel_TransactionSubmitted(object sender, EventArgs eventArgs)
        {
            _iconViewModel.ActivateAnimation();
        }

        private void _mainViewModel_TransactionFinished(object sender, EventArgs eventArgs)
        {
            _iconViewModel.DeactivateAnimation();
        }

        private void MainViewModelDisabled(object sender, EventArgs eventArgs)
        {
            Hide();
        }

        private void MainViewModelEnabled(object sender, EventArgs eventArgs)
        {
            Show();
            Focus();
            WindowState = WindowState.Normal;
            // After showing and restoring, the top-level window with this title is also raised
            // through Win32; if no such window exists, nothing more happens.
            BringToFront("ZORG-ID");
        }
        
        private void ToNotificationArea()
        {
            var notifyIcon = new NotifyIcon { BalloonTipText = "ZORG-ID" };

            ShowInTaskbar = true;

            // Double-clicking the icon shows the balloon text with a 5000 ms timeout.
            notifyIcon.DoubleClick += (s, e) =>
            {
                notifyIcon.ShowBalloonTip(5000);
            };

            ContextMenuStrip contextMenuStrip = new ContextMenuStrip();
            ToolStripMenuItem exitMenuItem = new ToolStripMenuItem();
            ToolStripMenuItem diagnoseMenuItem = new ToolStripMenuItem();
            contextMenuStrip.Items.AddRange(new ToolStripItem[] { diagnoseMenuItem, exitMenuItem });
            contextMenuStrip.Size = new Size(140, 70);
            diagnoseMenuItem.Size = new Size(100, 20);
            diagnoseMenuItem.Text = "Diagnose";
            diagnoseMenuItem.Click += MenuItemDiagnose_Click;
            exitMenuItem.Size = new Size(100, 20);
            exitMenuItem.Text = "Sluiten";
            exitMenuItem.Click += MenuItemClose_Click;
            contextMenuStrip.ResumeLayout(false);
            
            notifyIcon.ContextMenuStrip = contextMenuStrip;

            _iconViewModel = new IconViewModel(notifyIcon);
        }

        private void MenuItemDiagnose_Click(object sender, EventArgs e)
        {
            // The controller is resolved from the service locator on each click rather than held
            // by the window.
            var diagnoseController = ServiceLocator.Current.GetInstance<IDiagnoseController>();
            diagnoseController.ReadDiagnosticInformation();
        }

        [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
        private void MenuItemClose_Click(object sender, EventArgs e)
        {
            // The icon is deactivated before the view model is told to exit.
            _iconViewModel.Deactivate();
            _mainViewModel.Exit();
        }

        private void SetLocation()
        {
            Rect workingArea = System.Windows.SystemParameters.WorkArea;
            // Offsets are taken from the work area, which excludes the taskbar; for example, a
            // right edge of 1920 and a Width of 400 give Left = 1500.
            Left = workingArea.Right - Width - 20;
            Top = workingArea.Bottom - Height - 20;
        }
        
        private static void SetCulture()
        {
            // The Culture app setting must hold a culture name; when the key is absent, the lookup
            // yields null and the CultureInfo constructor throws.
            StringResources.Culture = new CultureInfo(ConfigurationManager.AppSettings["Culture"]);
        }
        
        private static void BringToFront(string title)
        {
            var windowHandle = FindWindow(null, title);

            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            SetForegroundWindow(windowHandle);
        }
    }
}
