using System.Windows;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop
{
    /// <summary>
    /// The start of the program. The operating system starts it with the launch link as its one
    /// argument; the Bootstrapper checks the arguments, hands them to a running instance or handles
    /// them on Startup.
    /// </summary>
    public partial class App : Application
    {
        private readonly Bootstrapper _bootstrapper;

        public App()
        {
            _bootstrapper = new Bootstrapper();
        }
    }
}
