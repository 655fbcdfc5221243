/*
 * Runs post-issuance personalization of a smart card over a websocket. The constructor picks the
 * websocket address for the environment code of the copy-card data. It builds one WinscardCard
 * that serves both the controller's transaction calls and the websocket client, which drives the
 * card through it. BeginTransactionAsync and EndTransactionAsync only forward to that card.
 * AttachPersonalizationAsync connects, reports the outcome through Attached or AttachFailed, and
 * then awaits the session's listen result.
 */
using TorteMex.ReaderServiceWebSocketClient;
using TorteMex.ReaderServiceWebSocketClient.Abstractions;
using CommonServiceLocator;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.Sdk;
using Nl.Lanmero.Cid.Client.Sdk.Core;
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.Controllers
{
    public class PostIssuanceController : IPostIssuanceController
    {
        private IReaderServiceWebSocketClient _websocketClient;
        private ILogger<PostIssuanceController> _logger;
        private IReaderServiceWebSocketSession _session;
        private ICard _card;
        private Uri _websocketUri;

        public PostIssuanceController()
        {
            var loggerFactory = ServiceLocator.Current.GetInstance<ILoggerFactory>();
            _logger = loggerFactory.CreateLogger<PostIssuanceController>();

            var winscardProvider = ServiceLocator.Current.GetInstance<IWinscardProvider>();
            // The card shares the controller's logger, so card errors are logged under this
            // controller's category.
            _card = new WinscardCard(winscardProvider, _logger);
            _websocketClient = new ReaderServiceWebSocketClient(loggerFactory.CreateLogger<ReaderServiceWebSocketClient>(), _card);

            var modelContainer = ServiceLocator.Current.GetInstance<IModelContainer>();
            var environmentCode = modelContainer.CopyCardData.EnvironmentCode;
            // An environment code missing from PostIssuanceConfig throws here, so the controller
            // cannot be created and no connection is tried.
            if (!ApplicationConfiguration.PostIssuanceConfig.TryGetValue(environmentCode, out var envConfig))
            {
                throw new ConfigurationErrorsException($"Environment code {environmentCode} not found in configuration.");
            }

            _websocketUri = envConfig.WebsocketUri;
        }

        public async Task BeginTransactionAsync()
        {
            await _card.BeginTransactionAsync();
        }

        public async Task EndTransactionAsync()
        {
            await _card.EndTransactionAsync();
        }

        public async Task<bool> AttachPersonalizationAsync(string readerName, string secret)
        {
            _logger.LogDebug($"Start post issuance on {_websocketUri} with {readerName} reader");
            // Each call replaces the stored session with the new connection.
            _session = await _websocketClient.ConnectAsync(_websocketUri, readerName, secret);

            // A null session is treated as a failed connect: AttachFailed is raised and false is
            // returned without listening.
            if (_session is null)
            {
                _logger.LogError("Websocket connection failed");
                AttachFailed?.Invoke(this);
                return false;
            }

            Attached?.Invoke(this);
            _logger.LogDebug("Websocket connected");

            // A default token cannot be canceled, so nothing on this side stops ListenAsync; the
            // method's result is whatever the listen returns.
            CancellationToken cancellationToken = new CancellationToken();
            return await _session.ListenAsync(cancellationToken);
        }

        public event PersonalizationAttachedEventHandler Attached;
        public event PersonalizationAttachFailedEventHandler AttachFailed;

        /// <summary>
        /// Adapts the synchronous winscard provider to the asynchronous ICard interface by running
        /// each provider call on the thread pool with Task.Run.
        /// </summary>
        public class WinscardCard : ICard
        {
            private IWinscardProvider _winscardProvider;
            private ILogger _logger;

            internal WinscardCard(IWinscardProvider provider, ILogger logger)
            {
                _winscardProvider = provider;
                _logger = logger;
            }

            public async Task<Reply<byte[]>> ResetICCAsync(ResetType resetType)
            {
                return await Task.Run(() =>
                {
                    byte[] result;
                    switch (resetType)
                    {
                        case ResetType.Cold:
                            result = _winscardProvider.ResetIccCold();
                            break;
                        case ResetType.Warm:
                            result =  _winscardProvider.ResetIccWarm();
                            break;
                        // Only cold and warm resets are handled; any other value logs and throws
                        // inside the task, so the awaited task faults with
                        // NotImplementedException.
                        default:
                            _logger.LogError("Reset type not implemented: {ResetType}", resetType);
                            throw new NotImplementedException();
                    }
                    return Reply<byte[]>.CreateOk(result);
                });
            }

            public async Task<Reply<Protocol>> SetProtocolAsync(System.Collections.Generic.ISet<Protocol> protocols)
            {
                return await Task.Run(() =>
                {
                    // The requested protocol set is not consulted; the reply always reports T1.
                    return Reply<Protocol>.CreateOk(Protocol.T1);
                });
            }

            public async Task BeginTransactionAsync()
            {
                await Task.Run(() => 
                { 
                    _winscardProvider.BeginTransaction();
                });
            }

            public async Task EndTransactionAsync()
            {
                await Task.Run(() =>
                {
                    _winscardProvider.EndTransaction();
                });
            }

            public async Task<Reply<byte[]>> TransmitAsync(ReadOnlyMemory<byte> apdu)
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        // The APDU is copied into a new array for the provider. A
                        // TransmitException is logged and turned into a null result instead of a
                        // Reply object, while any other exception faults the task.
                        return Reply<byte[]>.CreateOk(_winscardProvider.Transmit(apdu.ToArray()));
                    } catch(TransmitException)
                    {
                        _logger.LogError("Transmit to smartcard failed.");
                        return null;
                    }
                });
            }
        }
    }
}
