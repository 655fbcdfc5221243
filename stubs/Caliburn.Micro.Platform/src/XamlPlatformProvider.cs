// Stand-in for XamlPlatformProvider of Caliburn.Micro's WPF platform (package Caliburn.Micro, not
// served by the registry): runs Caliburn.Micro.Core's UI-thread work on the WPF dispatcher and closes
// the window of a view model that asks to close.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public bool InDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(Action action) => _dispatcher.BeginInvoke(action);

        public Task OnUIThreadAsync(Func<Task> action) => _dispatcher.InvokeAsync(action).Task.Unwrap();

        public void OnUIThread(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Returns the view unchanged, whereas Caliburn.Micro unwraps a generated ContentControl to
        /// its content.
        /// </summary>
        public object GetFirstNonGeneratedView(object view) => view;

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (!(view is FrameworkElement element) || element.IsLoaded)
            {
                handler(view);
                return;
            }

            RoutedEventHandler loaded = null;
            loaded = (sender, e) =>
            {
                element.Loaded -= loaded;
                handler(view);
            };
            element.Loaded += loaded;
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (!(view is FrameworkElement element))
            {
                return;
            }

            EventHandler updated = null;
            updated = (sender, e) =>
            {
                element.LayoutUpdated -= updated;
                handler(view);
            };
            element.LayoutUpdated += updated;
        }

        /// <summary>
        /// Goes straight to the window holding a view, whereas Caliburn.Micro first closes the item
        /// through its parent conductor when the view model is a child of one.
        /// </summary>
        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            return cancellationToken =>
            {
                var window = views.OfType<DependencyObject>().Select(view => view as Window ?? Window.GetWindow(view)).FirstOrDefault(w => w != null);
                if (window != null)
                {
                    if (dialogResult != null && window.IsVisible && ComponentDispatcher.IsThreadModal)
                    {
                        // Setting the result closes a modal window.
                        window.DialogResult = dialogResult;
                    }
                    else
                    {
                        window.Close();
                    }
                }

                return Task.CompletedTask;
            };
        }
    }
}
