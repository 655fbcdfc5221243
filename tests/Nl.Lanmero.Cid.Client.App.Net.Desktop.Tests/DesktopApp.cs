using System;
using System.IO;
using Autofac;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Sdk = Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Desktop;
using VirtualSmartCardReader;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Tests
{
    /// <summary>
    /// The app's services joined as Bootstrapper.BuildContainer joins them: the desktop SDK instance
    /// (here on a virtual reader with its own folder, the test CA trusted instead of the production
    /// roots), the model, the logger factory and the controllers, plus what a test registers,
    /// behind the global service locator.
    /// </summary>
    internal sealed class DesktopApp : IDisposable
    {
        public const string Pin = "123456";

        internal static readonly Lazy<VirtualCard> UziCard = new Lazy<VirtualCard>(() => TestCards.CreateUziCard(pin: Pin, keySize: 1024));

        public readonly IModelContainer Model = new ModelContainer();
        public readonly string ReaderFolder = Path.Combine(TestEnvironment.Home, "reader-" + Guid.NewGuid().ToString("N"));
        public readonly Sdk.IInstanceManager Instance;
        private readonly IContainer _container;

        /// <param name="insertUziCard">false leaves the reader empty for the test's own cards</param>
        public DesktopApp(bool insertUziCard = true, Action<ContainerBuilder> register = null)
        {
            // The Bootstrapper names no reader: the default one is the folder in this variable.
            System.Environment.SetEnvironmentVariable(VirtualReader.FolderVariable, ReaderFolder);
            if (insertUziCard)
                TestCards.Insert(UziCard.Value, ReaderFolder);

            var configuration = new Sdk.Desktop.Configuration(Sdk.LogLevel.Debug, Sdk.LogTarget.File, TestEnvironment.AppDataFolder, "ZORG-ID_SDK_Service_", null)
            {
                EnableCsp = true,
                SignatureValidationOptions = { ValidateCertificates = true, ValidateSignatures = true }
            };
            // The test card's CA stands in for the two roots the Bootstrapper trusts.
            configuration.TrustedCertificates.Add(TestCards.GetCertificateAuthority());
            InstanceManager.Initialize(configuration, null);
            Instance = InstanceManager.Instance();

            var loggerFactory = Logging.GetLoggerFactory(Path.Combine(TestEnvironment.AppDataFolder, "Application.log"));
            loggerFactory.CreateLogger<DesktopApp>().LogInformation("Logging initialized");
            _container = TestEnvironment.UseContainer(builder =>
            {
                builder.RegisterInstance(Model);
                builder.RegisterInstance(Instance.SecureElementStore);
                builder.RegisterInstance(Instance.SessionManager);
                builder.RegisterInstance(Instance.TransactionManager);
                builder.RegisterInstance(Instance.DiagnoseProvider);
                builder.RegisterInstance(((Sdk.IInternalInstanceManager)Instance).WinscardProvider);
                builder.RegisterInstance(loggerFactory).As<ILoggerFactory>();
                builder.RegisterType<SecureElementController>().As<ISecureElementController>().SingleInstance();
                builder.RegisterType<AuthenticationController>().As<IAuthenticationController>().SingleInstance();
                builder.RegisterType<DiagnoseController>().As<IDiagnoseController>().SingleInstance();
                register?.Invoke(builder);
            });
        }

        public void Dispose()
        {
            _container.Dispose();
            Instance.Dispose();
        }
    }
}
