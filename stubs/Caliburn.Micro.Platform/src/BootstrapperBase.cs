// Stand-in for BootstrapperBase of Caliburn.Micro's WPF platform (package Caliburn.Micro, assembly
// Caliburn.Micro.Platform, not served by the registry). Only the members the app's Bootstrapper
// uses: the constructor, Initialize, OnStartup and DisplayRootViewForAsync<T>.
using System;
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

        /// <param name="useApplication">True hooks Application.Current's Startup event, which calls OnStartup.</param>
        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        /// <summary>
        /// Sets the WPF platform provider (UI-thread dispatch, view closing) and hooks the application
        /// start.
        /// </summary>
        public void Initialize()
        {
            PlatformProvider.Current = new XamlPlatformProvider();

            if (_useApplication)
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
        protected Task DisplayRootViewForAsync<TViewModel>()
        {
            return new WindowManager().ShowWindowAsync(Activator.CreateInstance(typeof(TViewModel)));
        }
    }
}
