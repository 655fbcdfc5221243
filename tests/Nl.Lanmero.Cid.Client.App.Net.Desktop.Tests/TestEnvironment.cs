using System;
using System.IO;
using Autofac;
using Autofac.Extras.CommonServiceLocator;
using CommonServiceLocator;
using Xunit;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// Points the user folders (AppData, Documents) at a fresh temporary folder before the app's
    /// stores and logs read them, and sets the global service locator the way the Bootstrapper does.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "zorg-id-app-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnvironment()
        {
            // Mono's System.Web looks its URL encoder up in web configuration on first use
            // (HttpUtility.ParseQueryString) and thereby swaps the process's configuration system for
            // the web one, after which the app's App.config settings read as absent. A fixed encoder
            // keeps App.config in force, as on Windows.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
            Directory.CreateDirectory(Home);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => DeleteHome();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => DeleteHome();
            System.Environment.SetEnvironmentVariable("HOME", Home);
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        private static void DeleteHome()
        {
            try
            {
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
                // Already gone, or a file still open: the temporary folder is left behind.
            }
        }

        public static string AppDataFolder => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ZORG-ID");

        public static IContainer UseContainer(Action<ContainerBuilder> register)
        {
            var builder = new ContainerBuilder();
            register(builder);
            var container = builder.Build();
            var locator = new AutofacServiceLocator(container);
            ServiceLocator.SetLocatorProvider(() => locator);
            return container;
        }
    }

    /// <summary>
    /// The app keeps global state (service locator, named mutex, user folders): its tests run one
    /// after another.
    /// </summary>
    [CollectionDefinition("App", DisableParallelization = true)]
    public class AppCollection
    {
    }
}
