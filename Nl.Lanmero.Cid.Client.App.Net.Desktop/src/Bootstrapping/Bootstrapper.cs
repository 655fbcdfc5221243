using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using Autofac;
using Autofac.Extras.CommonServiceLocator;

using Caliburn.Micro;

using CommonServiceLocator;

using Microsoft.Extensions.Logging;

using Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Assets;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Services;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Settings;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Desktop;

using SdkLogLevel = Nl.Lanmero.Cid.Client.Sdk.LogLevel;
using SdkLogTarget = Nl.Lanmero.Cid.Client.Sdk.LogTarget;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;

/// <summary>
/// Caliburn.Micro bootstrapper that owns the card SDK instance, the Autofac container and the
/// single-instance process controller, and switches the root view between session mode and
/// copy-card mode.
/// </summary>
public class Bootstrapper : BootstrapperBase, IBootstrapper, IDisposable
{
    /// <summary>
    /// One folder under the user's roaming AppData holds both the application log and the SDK log
    /// files.
    /// </summary>
    internal static readonly string ApplicationDataFolderPath = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ZORG-ID");

    private static readonly string AppLogFilePath = Path.Combine(ApplicationDataFolderPath, "Application.log");

    private readonly ILoggerFactory _loggerFactory;

    /// <summary>
    /// Static, yet replaced by every constructed Bootstrapper.
    /// </summary>
    private static ILogger _logger;

    private ISessionManager _sessionManager;
    private ITransactionManager _transactionManager;
    private ISecureElementStore _secureElementStore;
    private IProcessController _processController;
    private IDiagnoseProvider _diagnoseProvider;
    private IInstanceManager _sdkInstanceManagerDesktop;
    private IApplicationArgumentsHandler _applicationArgumentsHandler;
    private ISettingsStore _settingsStore;
    private IModelContainer _modelContainer;
    private IApplicationController _applicationController;
    private IWinscardProvider _winscardProvider;

    private ApplicationMode _applicationMode;

    private bool _disposed;

    internal const string ClientLogPrefix = "ZORG-ID_SDK_Client_";

    internal const string ServiceLogPrefix = "ZORG-ID_SDK_Service_";

    /// <summary>
    /// Passing true lets Caliburn.Micro hook the WPF Application events. That is how OnStartup gets
    /// called.
    /// </summary>
    public Bootstrapper() : base(true)
    {
        _loggerFactory = Logging.GetLoggerFactory(AppLogFilePath);

        _logger = _loggerFactory.CreateLogger<Bootstrapper>();

        _logger.LogInformation("Logging initialized");

        // Stays None until StartSessionMode or StartCopyCardMode runs.
        _applicationMode = Model.ApplicationMode.None;

        #region Workflow
        /*
         * Bootstrapper https://caliburnmicro.com/documentation/bootstrapper
             Lifecycle. These protected methods of BootstrapperBase are provided for optional override:
                GetInstance: Provides a single instance of a service by type and optional key. In Caliburn.Micro, a service is any non view/vm class requiring DI.
                GetAllInstances: Provides all the registered instances of a service.
                BuildUp: Allows for the injection of dependencies into existing instances.
                PrepareApplication: Called before the application starts up in order to configure it.
                ConfigureFramework: Useful when you want to change the default configuration of the framework.
                SelectAssemblies: Override this to inform where the default implementations of GetAllInstances and BuildUp should search for types.
                Configure: Call to initialize your container or perform any other required startup tasks like registering custom conventions.
                OnStartup: Configure your root model and display it. Optionally override OnUnhandledException.
                OnExit: Shuts down the process, but does not actually exit - giving the opportunity to respond and/or cancel the exit.
                GetViewForApplication: Override to load views, inject them with services, etc. You must implement this.
         */
        #endregion

        try
        {
            // Bootstrap must come before Initialize. It can end the process for wrong arguments or
            // a second instance, and it sets the handler that OnStartup uses.
            Bootstrap();
            Initialize();
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Exception while Bootstrapping");

            EventLog.WriteEntry("Nl.Lanmero.Cid.Client.App.Net.Desktop",
                "Exception while constructing bootstrapper: " + e,
                EventLogEntryType.Error);
            // Rethrown so the application does not start with a half-built container.
            throw;
        }
    }

    public ApplicationMode ApplicationMode()
    {
        return _applicationMode;
    }

    /// <summary>
    /// Runs in the first instance when a later launch hands over its command line. Element 0 is
    /// taken as that launch's executable path and element 1 as its argument, as with
    /// GetCommandLineArgs in Bootstrap.
    /// </summary>
    private void OnApplicationArgumentsReceived(object sender, ArgumentsReceivedEventArguments arguments)
    {
        _logger.LogInformation(string.Join(" ", arguments.Args));

        var commandLine = arguments.Args;

        // Same rule as at startup: a command line with more than one argument after the executable
        // is ignored.
        if (commandLine.Length > 2)
        {
            return;
        }

        _logger.LogInformation("Argument 0: {Executable}, argument 1: {Argument}", commandLine[0], commandLine[1]);

        _applicationArgumentsHandler.Handle(commandLine[1]);
    }

    /// <summary>
    /// WPF's e.Args leaves out the executable path, unlike GetCommandLineArgs. For example {exe,
    /// arg} there is {arg} here. Bootstrap has already exited on zero or several arguments, so
    /// index 0 is the one argument.
    /// </summary>
    protected override void OnStartup(object sender, StartupEventArgs e)
    {
        _applicationArgumentsHandler.Handle(e.Args[0]);
    }

    private void Bootstrap()
    {
        _logger.LogInformation("Bootstrapping initial application utilities");

        try
        {
            // Element 0 is the executable path, so Length 1 means no argument and Length 2 means
            // exactly one.
            var commandLineArguments = System.Environment.GetCommandLineArgs();

            // retrieve command line arguments from this process start
            if (commandLineArguments.Length == 1)
            {
                // no arguments assume manual start -> exit.
                // running Nl.Lanmero.Cid.Client.App.Net.Desktop.exe without any argument does not present anything to the user
                // this can only be used in conjuntion with a web browser.
                System.Environment.Exit(0);
            }

            // Extra arguments should not be passed, exit.
            // previously, you were allowed to specify any number of arguments at the command line, but only the first argument would be considered
            // this is no longer the case, as it may pose a security risk
            if (commandLineArguments.Length > 2)
            {
                System.Environment.Exit(0);
            }

            // The settings Id is handed to the process controller, so it is what ties later
            // launches to the running instance.
            _settingsStore = new DefaultSettingsStore();
            var settings = _settingsStore.Retrieve();

            // initialize the process controller
            _processController = new ProcessController(settings.Id);

            // if this is a subsequent (not the first) instance of this application, send the arguments to the first
            // instance and exit
            if (_processController.IsFirstInstance)
            {
                _processController.ListenForArgumentsFromSuccessiveInstances();
            }
            else
            {
                if (commandLineArguments.Length != 0)
                {
                    _processController.PassArgumentsToFirstInstance(commandLineArguments);
                }

                // Closes current app instance and dispose file logging
                _processController.Dispose();
                // Exit does not return, so everything below runs only in the first instance.
                System.Environment.Exit(0);
            }

            // the first instance may receive arguments from successive instances. These arguments are handled using events
            // 1) the first instance handles the arguments of its own process start

            // this is the application that is started from the command line

            // 2) the first instance processes the arguments received from the successive startups
            _applicationArgumentsHandler = new ApplicationArgumentsHandler(_loggerFactory);

            // The callback dereferences _applicationArgumentsHandler, so the handler has to be
            // assigned before this subscription.
            _processController.ArgumentsReceived += OnApplicationArgumentsReceived;

            // Create model container
            _modelContainer = new ModelContainer();

            // BuildContainer registers _modelContainer and _applicationArgumentsHandler as
            // instances, so both must be set before this call.
            BuildContainer();
        }
        catch (Exception e)
        {
            _logger.LogCritical("Exception while bootstrapping: {Exception}", e);

            EventLog.WriteEntry("Nl.Lanmero.Cid.Client.App.Net.Desktop",
                "Exception while bootstrapping: " + e,
                EventLogEntryType.Error);
            throw;
        }
    }

    private void BuildContainer()
    {
        // SDK settings: debug-level file logging into the same AppData folder with the service
        // prefix, CSP enabled, and both certificate and signature validation switched on.
        var configuration = new Sdk.Desktop.Configuration(
            SdkLogLevel.Debug, SdkLogTarget.File, ApplicationDataFolderPath, ServiceLogPrefix, null)
        {
            EnableCsp = true,
            SignatureValidationOptions = { ValidateCertificates = true, ValidateSignatures = true }
        };

        // The production and test G3 root certificates, base64-encoded DER. They are added to the SDK
        // configuration's trusted list below, alongside the certificate validation enabled above.
        var firstTrustedCertificate = new X509Certificate2(Convert.FromBase64String(Trusted.G3_Prod));
        var secondTrustedCertificate = new X509Certificate2(Convert.FromBase64String(Trusted.G3_Test));

        configuration.TrustedCertificates.Add(firstTrustedCertificate);
        configuration.TrustedCertificates.Add(secondTrustedCertificate);

        // Initialize must run before Instance(). The managers below all come from that one SDK
        // instance.
        InstanceManager.Initialize(configuration, null);
        _sdkInstanceManagerDesktop = InstanceManager.Instance();
        _sessionManager = _sdkInstanceManagerDesktop.SessionManager;
        _transactionManager = _sdkInstanceManagerDesktop.TransactionManager;
        _secureElementStore = _sdkInstanceManagerDesktop.SecureElementStore;
        _diagnoseProvider = _sdkInstanceManagerDesktop.DiagnoseProvider;
        // Taken only when the instance also implements IInternalInstanceManager; otherwise this is
        // null.
        _winscardProvider = (_sdkInstanceManagerDesktop as IInternalInstanceManager)?.WinscardProvider;

        var builder = new ContainerBuilder();

        // Exposes this bootstrapper to resolved components through IBootstrapper.
        _ = builder.RegisterInstance(this).As<IBootstrapper>();
        _ = builder.RegisterInstance(_modelContainer);
        _ = builder.RegisterInstance(_secureElementStore);
        _ = builder.RegisterInstance(_sessionManager);
        _ = builder.RegisterInstance(_transactionManager);
        _ = builder.RegisterInstance(_diagnoseProvider);
        _ = builder.RegisterInstance(_applicationArgumentsHandler);
        _ = builder.RegisterInstance(_winscardProvider);
        _ = builder.RegisterInstance(_loggerFactory).As<ILoggerFactory>();

        // SingleInstance means one object per built container. Rebuilding the container in
        // StartCopyCardMode therefore produces new controllers.
        _ = builder.RegisterType<ApplicationController>().As<IApplicationController>().SingleInstance();
        _ = builder.RegisterType<SecureElementController>().As<ISecureElementController>().SingleInstance();
        _ = builder.RegisterType<SessionController>().As<ISessionController>().SingleInstance();
        _ = builder.RegisterType<AuthenticationController>().As<IAuthenticationController>().SingleInstance();
        _ = builder.RegisterType<DiagnoseController>().As<IDiagnoseController>().SingleInstance();
        _ = builder.RegisterType<VersionInfoController>().As<IVersionInfoController>().SingleInstance();
        _ = builder.RegisterType<NonRepudiationController>().As<INonRepudiationController>().SingleInstance();
        _ = builder.RegisterType<CopyCardWorkflowController>().As<ICopyCardWorkflowController>().SingleInstance();
        _ = builder.RegisterType<PostIssuanceController>().As<IPostIssuanceController>().SingleInstance();

        // Registered only as their concrete types, so they must be requested by class, not by an
        // interface.
        _ = builder.RegisterType<DesktopSigningController>().SingleInstance();
        _ = builder.RegisterType<DirectoryClient>().SingleInstance();

        var container = builder.Build();
        var commonServiceLocator = new AutofacServiceLocator(container);
        // Replaces the global locator every time BuildContainer runs. The lambda keeps this
        // build's locator.
        ServiceLocator.SetLocatorProvider(() => commonServiceLocator);

        // Resolving here creates the application controller right after the container is built,
        // not on first use.
        // IApplicationController is already registered as a single instance above; a registration
        // made after Build would not reach the container.
        _applicationController = ServiceLocator.Current.GetInstance<IApplicationController>();
    }

    public void StartSessionMode()
    {
        // The mode is set before the view is shown, so ApplicationMode() already reports Session
        // while the view loads.
        _applicationMode = Model.ApplicationMode.Session;
        _ = DisplayRootViewForAsync<MainViewModel>();
    }

    public void StartCopyCardMode()
    {
        try
        {
            // Leaving session mode: unauthenticate while the old SDK instance is still alive, then
            // dispose it, then rebuild. Every singleton in the old container is bound to the
            // disposed SDK objects.
            if (_applicationMode == Model.ApplicationMode.Session)
            {
                ServiceLocator.Current.GetInstance<IAuthenticationController>().Unauthenticate();
                InstanceManager.Instance().Dispose();
                BuildContainer();
            }

            // Set after any rebuild, so a failed rebuild leaves the mode at Session.
            _applicationMode = Model.ApplicationMode.CopyCard;
            _ = DisplayRootViewForAsync<CopyCardBaseViewModel>();
        }
        catch (Exception e)
        {
            _logger.LogError("Exception while bootstrapping: {Exception}", e);

            EventLog.WriteEntry(
                "Nl.Lanmero.Cid.Client.App.Net.Desktop", $"Exception while bootstrapping session mode: {e}", EventLogEntryType.Error);
            throw;
        }
    }

    /// <summary>
    /// _disposed is set before any cleanup, so a second Dispose or the finalizer returns at once.
    /// Each release sits in its own try so a failure in the process controller does not skip the
    /// SDK instance.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            _processController?.Dispose();
        }
        catch
        {
            // noop
        }

        try
        {
            _sdkInstanceManagerDesktop?.Dispose();
        }
        catch
        {
            // noop
        }
    }

    /// <summary>
    /// Runs only if Dispose was never called, since Dispose suppresses finalization.
    /// </summary>
    ~Bootstrapper()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
