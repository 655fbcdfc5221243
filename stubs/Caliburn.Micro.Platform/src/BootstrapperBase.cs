// Stand-in for BootstrapperBase of Caliburn.Micro's WPF platform (package Caliburn.Micro, assembly
// Caliburn.Micro.Platform, not served by the registry). Only the members the app's Bootstrapper
// uses: the constructor, Initialize, OnStartup and DisplayRootViewForAsync<T>.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Caliburn.Micro
{
    /// <summary>
    /// Hooks the WPF application's start and shows root view models in windows.
    /// </summary>
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        /// <param name="useApplication">True hooks Application.Current's Startup event, which calls OnStartup.</param>
        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        /// <summary>
        /// Sets the WPF platform provider (UI-thread dispatch, view closing) and hooks the application
        /// start. Runs once.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            PlatformProvider.Current = new XamlPlatformProvider();

            if (_useApplication && Application.Current != null)
            {
                Application.Current.Startup += (sender, e) => OnStartup(sender, e);
            }
        }

        protected virtual void OnStartup(object sender, StartupEventArgs e)
        {
        }

        /// <summary>
        /// Creates the view model, finds its view and shows it in a window.
        /// </summary>
        protected Task DisplayRootViewForAsync<TViewModel>(IDictionary<string, object> settings = null)
        {
            return DisplayRootViewForAsync(typeof(TViewModel), settings);
        }

        protected Task DisplayRootViewForAsync(Type viewModelType, IDictionary<string, object> settings = null)
        {
            var viewModel = Activator.CreateInstance(viewModelType);
            return new WindowManager().ShowWindowAsync(viewModel, null, settings);
        }
    }
}
