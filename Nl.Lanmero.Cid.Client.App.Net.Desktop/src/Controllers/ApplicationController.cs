/*
 * Routes start-up arguments into an application mode. The constructor takes its argument handler,
 * bootstrapper and logger from the service locator and subscribes to both argument events. Session
 * arguments start session mode if no mode is active yet and are passed on through
 * SessionInfoReceived, but they are dropped once copy-card mode is running. Copy-card arguments
 * take precedence: the first one detaches the controller from all further arguments and switches
 * the bootstrapper into copy-card mode from either other mode.
 */
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Arguments;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Bootstrapping;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class ApplicationController : IApplicationController
    {
        private readonly IApplicationArgumentsHandler _applicationArgumentsHandler;
        private readonly IBootstrapper _bootstrapper;
        private readonly ILogger _logger;

        public event SessionInfoReceivedEventHandler SessionInfoReceived;
        public event CopyCardInfoReceivedEventHandler CopyCardInfoReceived;
        
        public ApplicationController()
        {
            _logger = CommonServiceLocator.ServiceLocator.Current.GetInstance<ILoggerFactory>().CreateLogger<ApplicationController>(); 
            _applicationArgumentsHandler = CommonServiceLocator.ServiceLocator.Current.GetInstance<IApplicationArgumentsHandler>();
            _bootstrapper = CommonServiceLocator.ServiceLocator.Current.GetInstance<IBootstrapper>();
            
            _applicationArgumentsHandler.SessionArgumentsReceived += OnSessionArgumentsReceived;
            _applicationArgumentsHandler.CopyCardArgumentsReceived += OnCopyCardArgumentsReceived;
        }

        private void OnSessionArgumentsReceived(object sender, SessionArgumentsReceivedArgs args)
        {
            _logger.LogInformation("Received Session arguments | EnvironmentCode: {ArgsEnvironmentCode}, Nonce: {ArgsNonce}", args.EnvironmentCode, args.Nonce);
            // The bootstrapper is started before the event is raised, so subscribers of
            // SessionInfoReceived already run in session mode; later session arguments only pass
            // on their data.
            switch (_bootstrapper.ApplicationMode())
            {
                case ApplicationMode.None:
                    _bootstrapper.StartSessionMode();
                    SessionInfoReceived?.Invoke(this, args);
                    break;
                case ApplicationMode.Session:
                    SessionInfoReceived?.Invoke(this, args);
                    break;
                case ApplicationMode.CopyCard:
                    break;
            }
        }
        
        private void OnCopyCardArgumentsReceived(object sender)
        {
            _logger.LogInformation("Received CopyCard arguments");
            
            // Both handlers are removed before the switch, so from this point no session or
            // copy-card arguments reach this controller again.
            _applicationArgumentsHandler.SessionArgumentsReceived -= OnSessionArgumentsReceived;
            _applicationArgumentsHandler.CopyCardArgumentsReceived -= OnCopyCardArgumentsReceived;
            
            switch (_bootstrapper.ApplicationMode())
            {
                case ApplicationMode.None:
                case ApplicationMode.Session:
                    _bootstrapper.StartCopyCardMode();
                    CopyCardInfoReceived?.Invoke(this);
                    break;
                // Logs and ignores the arguments when copy-card mode was already entered.
                case ApplicationMode.CopyCard:
                    _logger.LogInformation("Already in CopyCardMode, ignoring event");
                    break;
            }
        }
    }
}
