/*
 * Runs the four relay calls of a card copy (start copy, continue copy, generate, start
 * personalisation) and reports each outcome through events. The constructor reads the environment
 * code once from the shared model container and looks up its relay URI in PostIssuanceConfig. It
 * then builds one CopyCardClient for the instance's lifetime. Each async method awaits one client
 * call and raises the matching Failed event on an unsuccessful response, or the Succeeded event
 * otherwise; both cases return normally. No session state is kept: callers pass the user and
 * session ids, which the success event args expose, into each later step.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.BlueX.CopyCard;

using System;
using System.Diagnostics.CodeAnalysis;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers.CopyCard
{
    [ExcludeFromCodeCoverage]
    public class CopyCardWorkflowController : ICopyCardWorkflowController
    {
        private readonly ICopyCardClient _client;
        private readonly ILogger _logger;
        /// <summary>
        /// Everything is resolved through the global ServiceLocator, so the logger factory and the
        /// model container must be registered before construction. Both failure paths log
        /// critically and throw ConfigurationErrorsException, leaving no instance.
        /// </summary>
        public CopyCardWorkflowController()
        {
            ILoggerFactory loggerFactory = ServiceLocator.Current.GetInstance<ILoggerFactory>();
            _logger = loggerFactory.CreateLogger<CopyCardWorkflowController>();
            // Read once here, so a later change to CopyCardData.EnvironmentCode does not reroute
            // an existing controller.
            string environmentCode = ServiceLocator.Current.GetInstance<IModelContainer>().CopyCardData.EnvironmentCode;

            if (string.IsNullOrEmpty(environmentCode))
            {
                _logger.LogCritical("Environment code not set");
                throw new System.Configuration.ConfigurationErrorsException("Environment code not set");
            }

            // Only relay-table codes succeed. For example, ZD0, the code EnvironmentCode returns
            // for an unrecognised server, falls into this branch.
            if (!ApplicationConfiguration.PostIssuanceConfig.TryGetValue(environmentCode,
                    out ApplicationConfiguration.PostIssuanceEnvironment? environment))
            {
                _logger.LogCritical("Environment code {EnvironmentCode} not found in configuration.",
                    environmentCode);
                throw new System.Configuration.ConfigurationErrorsException("Environment code " + environmentCode +
                                                            " not found in configuration.");
            }

            _client = new CopyCardClient(environment.BlueXRelayUri, loggerFactory);
        }

        public async Task StartCopyAsync(string userId, string? authorisationCode)
        {
            try
            {
                // Only HttpRequestException and ArgumentException are translated below; any other
                // exception from the call reaches the caller unchanged.
                Nl.Lanmero.Cid.BlueX.CopyCard.Responses.StartCopyResponse response =  await _client.StartCopy(userId, authorisationCode);
                if (!response.IsSuccessful)
                {
                    // The null-forgiving operator assumes an unsuccessful response carries Error.
                    // If it does not, reading error.Code throws NullReferenceException, which
                    // neither catch block handles.
                    Nl.Lanmero.Cid.BlueX.CopyCard.Responses.Error? error = response.Error!;
                    _logger.LogError("ErrorCode: [[{ErrorCode}]], Description [[{ErrorDescription}]] ", error.Code, error.Description);
                    // The early return keeps the success log and event from running. With no
                    // subscribers, the failure is only logged.
                    StartCopyFailed?.Invoke(this, new BlueXWorkflowErrorEventArgs(error.Code, error.Description));
                    return;
                }
                _logger.LogInformation("StartCopyAsync Succeeded | IssuedAt [[{ResultIssuedAt}]] SessionId [[{ResultSessionId}]] UniqueId [[{ResultUniqueId}]] UserId [[{ResultUserId}]]",
                                       response.IssuedAt, response.SessionId, response.UniqueId, response.UserId);
                StartCopySucceeded?.Invoke(this, new StartCopySucceededEventArgs(response));
            }
            catch(HttpRequestException ex)
            {
                _logger.LogError("Failed to start copy | {Exception}: {Message}", ex, ex.Message);
                // The HTTP exception is only logged. ConnectionException is created without it, so
                // callers see the type but not the cause.
                throw new ConnectionException();
            }
            catch(ArgumentException ex)
            {
                _logger.LogError("Failed to start copy | {Exception}: {Message}", ex, ex.Message);
                // An ArgumentException from the client call is reported as a workflow error rather
                // than a connection error.
                throw new BlueXWorkflowException();
            }
        }

        public async Task ContinueCopyAsync(string userId, string sessionId, string proofOfOwnership)
        {
            try
            {
                Nl.Lanmero.Cid.BlueX.CopyCard.Responses.ContinueCopyResponse response =  await _client.ContinueCopy(userId, sessionId, proofOfOwnership);
                if (!response.IsSuccessful)
                {
                    Nl.Lanmero.Cid.BlueX.CopyCard.Responses.Error? error = response.Error!;
                    _logger.LogError("ErrorCode: [[{ErrorCode}]], Description [[{ErrorDescription}]] ", error.Code, error.Description);
                    ContinueCopyFailed?.Invoke(this, new BlueXWorkflowErrorEventArgs(error.Code, error.Description));
                    return;
                }
                _logger.LogInformation("ContinueCopy Succeeded | SessionId [[{ResultSessionId}]] UserId [[{ResultUserId}]]",
                                       response.SessionId, response.UserId);
                ContinueCopySucceeded?.Invoke(this, new ContinueCopySucceededEventArgs(response));
            }
            catch(HttpRequestException ex)
            {
                _logger.LogError("Failed to continue copy | {Exception}: {Message}", ex, ex.Message);
                throw new ConnectionException();
            }
            catch(ArgumentException ex)
            {
                _logger.LogError("Failed to continue copy | {Exception}: {Message}", ex, ex.Message);
                throw new BlueXWorkflowException();
            }
        }

        /// <summary>
        /// The pin is forwarded to the client as given; this method neither checks nor logs it.
        /// </summary>
        public async Task GenerateAsync(string userId, string sessionId, string pin)
        {
            try
            {
                Nl.Lanmero.Cid.BlueX.CopyCard.Responses.GenerateResponse response =  await _client.Generate(userId, sessionId, pin);
                if (!response.IsSuccessful)
                {
                    Nl.Lanmero.Cid.BlueX.CopyCard.Responses.Error? error = response.Error!;
                    _logger.LogError("ErrorCode: [[{ErrorCode}]], Description [[{ErrorDescription}]] ", error.Code, error.Description);
                    GenerateFailed?.Invoke(this, new BlueXWorkflowErrorEventArgs(error.Code, error.Description));
                    return;
                }
                // The log names only the reader, session and user. The PUK and secret in the
                // response reach subscribers through the event args but are not logged.
                _logger.LogInformation("GenerateAsync Succeeded | ReaderName [[{ResultReaderName}]] SessionId [[{ResultSessionId}]] UserId [[{ResultUserId}]]",
                                       response.ReaderName, response.SessionId, response.UserId);
                GenerateSucceeded?.Invoke(this, new GenerateSucceededEventArgs(response));
            }
            catch(HttpRequestException ex)
            {
                _logger.LogError("Failed to generate | {Exception}: {Message}", ex, ex.Message);
                throw new ConnectionException();
            }
            catch(ArgumentException ex)
            {
                _logger.LogError("Failed to generate | {Exception}: {Message}", ex, ex.Message);
                throw new BlueXWorkflowException();
            }
        }

        public async Task StartPersonalisationAsync(string userId, string sessionId)
        {
            try
            {
                Nl.Lanmero.Cid.BlueX.CopyCard.Responses.StartPersonalisationResponse response =  await _client.StartPersonalisation(userId, sessionId);
                if (!response.IsSuccessful)
                {
                    Nl.Lanmero.Cid.BlueX.CopyCard.Responses.Error? error = response.Error!;
                    _logger.LogError("ErrorCode: [[{ErrorCode}]], Description [[{ErrorDescription}]] ", error.Code, error.Description);
                    StartPersonalisationFailed?.Invoke(this, new BlueXWorkflowErrorEventArgs(error.Code, error.Description));
                    return;
                }

                // The whole response content is logged, but the success event args carry none of
                // it, so subscribers learn only that the step succeeded.
                _logger.LogInformation("StartPersonalisation Succeeded | [[{ResultContent}]]",
                                       response.Content);
                StartPersonalisationSucceeded?.Invoke(this, new StartPersonalisationSucceededEventArgs());
            }
            catch(HttpRequestException ex)
            {
                _logger.LogError("Failed to start personalisation | {Exception}: {Message}", ex, ex.Message);
                throw new ConnectionException();
            }
            catch(ArgumentException ex)
            {
                _logger.LogError("Failed to start personalisation | {Exception}: {Message}", ex, ex.Message);
                throw new BlueXWorkflowException();
            }
        }
        /// <summary>
        /// Handlers run inline after the awaited client call, before the async method's task
        /// completes.
        /// </summary>
        public event StartCopySucceededEventHandler? StartCopySucceeded;
        public event StartCopyFailedEventHandler? StartCopyFailed;
        public event ContinueCopySucceededEventHandler? ContinueCopySucceeded;
        public event ContinueCopyFailedEventHandler? ContinueCopyFailed;
        public event GenerateSucceededEventHandler? GenerateSucceeded;
        public event GenerateFailedEventHandler? GenerateFailed;
        public event StartPersonalisationSucceededEventHandler? StartPersonalisationSucceeded;
        public event StartPersonalisationFailedEventHandler? StartPersonalisationFailed;
    }
}
