// Stand-in for WindowManager of Caliburn.Micro's WPF platform (package Caliburn.Micro, not served by
// the registry): shows a view model in a window or modal dialog, applies the settings to the window
// and ties the window's life to the view model (activate, guard close, deactivate).
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public class WindowManager
    {
        /// <summary>
        /// Shows the model's view as a modal dialog; returns the dialog result.
        /// </summary>
        public virtual async Task<bool?> ShowDialogAsync(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var window = await CreateWindowAsync(rootModel, true, settings);
            return window.ShowDialog();
        }

        public virtual async Task ShowWindowAsync(object rootModel)
        {
            var window = await CreateWindowAsync(rootModel, false, null);
            window.Show();
        }

        protected virtual async Task<Window> CreateWindowAsync(object rootModel, bool isDialog, IDictionary<string, object> settings)
        {
            var view = ViewLocator.LocateForModel(rootModel);
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            ViewLocator.Bind(rootModel, window);

            if (rootModel is IHaveDisplayName && BindingOperations.GetBindingBase(window, Window.TitleProperty) == null)
            {
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IHaveDisplayName.DisplayName)) { Mode = BindingMode.TwoWay });
            }

            if (isDialog)
            {
                var owner = Application.Current?.MainWindow;
                if (owner != null && owner != window && owner.IsVisible)
                {
                    window.Owner = owner;
                }
            }

            if (settings != null)
            {
                // Each setting names a window property, as in the real WindowManager.
                foreach (var pair in settings)
                {
                    window.GetType().GetProperty(pair.Key)?.SetValue(window, pair.Value, null);
                }
            }

            await Conduct(rootModel, window);
            return window;
        }

        /// <summary>
        /// Activates the model, asks it before the user closes the window and deactivates it when the
        /// window has closed.
        /// </summary>
        private static async Task Conduct(object model, Window window)
        {
            var closingApproved = false;

            window.Closing += async (sender, e) =>
            {
                if (e.Cancel || closingApproved || !(model is IGuardClose guard))
                {
                    closingApproved = false;
                    return;
                }

                // CanCloseAsync is asynchronous: the close is held and redone once it allows it.
                e.Cancel = true;
                if (await guard.CanCloseAsync(CancellationToken.None))
                {
                    closingApproved = true;
                    window.Close();
                }
            };

            window.Closed += async (sender, e) =>
            {
                if (model is IDeactivate deactivate)
                {
                    await deactivate.DeactivateAsync(true, CancellationToken.None);
                }
            };

            if (model is IActivate activate)
            {
                await activate.ActivateAsync(CancellationToken.None);
            }
        }
    }
}
