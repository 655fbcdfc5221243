/*
 * Talks to the directory REST service of the selected environment. At construction it builds one
 * absolute URL per route and subscribes to the shared Authentication model. When the
 * authentication status changes, the handler either creates an HttpClient that presents the client
 * certificate, or drops the client. Each public method checks for that client, sends JSON or a
 * GET, and turns the response body into one of the response models using the shared serializer
 * options. So callers must wait until authentication succeeds, and DirectoryClientReady signals
 * that moment; before it, every call throws InvalidOperationException, and transport failures
 * surface as ConnectionException.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Configuration;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Exceptions;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.Model;
using Nl.Lanmero.Cid.Client.App.Net.Desktop.ViewModels;
using Nl.Lanmero.Cid.Client.Sdk.Core.Provider;

namespace Nl.Lanmero.Cid.Client.App.Net.Desktop.CidServer
{
    /// <summary>
    ///     Client for functions delivered by the connectid authentication node
    /// </summary>
    public class DirectoryClient
    {
        /// <summary>
        /// Raised right after a new HttpClient has been installed on the Authenticated status, so
        /// subscribers know that calls will no longer throw InvalidOperationException.
        /// </summary>
        internal event DirectoryClientReadyEventHandler DirectoryClientReady;

        private const string RegisterUserWithUziRoute = "directory-rest/v1/users/uzi";

        /// <summary>
        /// Filled once by SetEndpointUrls during construction and read by RegisterUserWithUzi; the
        /// other endpoint fields follow the same pattern.
        /// </summary>
        private string _registerUserWithUziEndpoint;

        private const string RegisterCertificateRoute = "directory-rest/v1/certificates";

        private string _registerCertificateEndpoint;

        private const string CompleteDevicePreregistrationRoute =
            "directory-rest/v1/devices";

        private string _completeDevicePreregistrationEndpoint;

        private const string RetrieveCurrentUserRoute = "directory-rest/v1/users/me";
        private string _retrieveCurrentUserEndpoint;

        private const string RetrieveCurrentUserRegistrationsRoute = "directory-rest/v1/users/me/registrations";


        private string _retrieveCurrentUserRegistrationsEndpoint;

        /// <summary>
        /// Null until the status becomes Authenticated and reset to null on any other status; every
        /// public call checks it before sending.
        /// </summary>
        private HttpClient _httpClient;

        private readonly Authentication _authentication;
        private readonly ILogger _logger;


        /// <summary>
        ///     Initializes a new instance of the <see cref="DirectoryClient" /> class.
        /// </summary>
        public DirectoryClient()
        {
            // Resolving through the service locator means the locator must be configured before
            // this class is constructed. The TLS setting below is a static, process-wide setting,
            // not one limited to this client.
            _logger = CommonServiceLocator.ServiceLocator.Current.GetInstance<ILoggerFactory>().CreateLogger<DirectoryClient>();
            // ConnectId backends require TLS 1.2
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var modelContainer = CommonServiceLocator.ServiceLocator.Current.GetInstance<IModelContainer>();
            _authentication = modelContainer.Authentication;

            // Endpoints are fixed for the client's lifetime; a different environment code needs a
            // new DirectoryClient.
            SetEndpointUrls(modelContainer.CopyCardData.EnvironmentCode);

            // Only changes are observed: if the status is already Authenticated when this runs, no
            // client is created until the status changes again.
            _authentication.PropertyChanged += OnAuthenticationPropertyChanged;
        }

        private void OnAuthenticationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Changes to any other property are ignored.
            if (args.PropertyName != nameof(Authentication.Status))
            {
                return;
            }

            switch (_authentication.Status)
            {
                case AuthenticationStatus.Authenticated:
                    _logger.LogInformation("Creating new HttpClient");
                    // Each Authenticated transition builds a fresh handler and client carrying the
                    // certificate from CspBinding, so later requests authenticate with that
                    // certificate.
                    var httpClientHandler = new HttpClientHandler();
                    httpClientHandler.ClientCertificates.Add(CspBinding.Certificate);
                    _httpClient = new HttpClient(httpClientHandler);
                    DirectoryClientReady?.Invoke(this);
                    break;
                case AuthenticationStatus.Unauthenticated:
                case AuthenticationStatus.Failed:
                // Every non-Authenticated status, including unlisted ones, removes the client, so
                // pending callers get InvalidOperationException on their next call.
                default:
                    _logger.LogInformation("Setting HttpClient to null");
                    _httpClient = null;
                    break;
            }
        }


        /// <summary>
        ///     Sets the endpoint urls based on the chosen environment
        /// </summary>
        /// <param name="environmentCode">The environment code of the chosen environment</param>
        /// <exception cref="KeyNotFoundException"></exception>
        private void SetEndpointUrls(string environmentCode)
        {
            _logger.LogInformation("EnvironmentCode: [[{EnvironmentCode}]]", environmentCode);

            // The environments indexer throws KeyNotFoundException for an unknown environment
            // code, which then escapes the constructor.
            var applicationConfiguration = new ApplicationConfiguration();
            // Get the base URL from the configuration
            var baseUrl = new Uri(applicationConfiguration.Environments[environmentCode].Url);
            // Set scheme to HTTPS, discarding Port and only keeping Host
            var directoryUrl = "https://" + baseUrl.Host;

            _registerUserWithUziEndpoint =
                directoryUrl + '/' + RegisterUserWithUziRoute;
            _logger.LogInformation("Set RegisterUserWithUziEndpoint to [[{RegisterUserWithUziEndpoint}]]", _registerUserWithUziEndpoint);

            _registerCertificateEndpoint =
                directoryUrl + '/' + RegisterCertificateRoute;
            _logger.LogInformation("Set RegisterCertificateEndpoint to [[{RegisterCertificateEndpoint}]]", _registerCertificateEndpoint);

            _completeDevicePreregistrationEndpoint =
                directoryUrl + '/' + CompleteDevicePreregistrationRoute;

            _logger.LogInformation(
                "Set CompleteDevicePreregistrationEndpoint to [[{CompleteDevicePreregistrationEndpoint}]]",
                _completeDevicePreregistrationEndpoint);

            _retrieveCurrentUserEndpoint = directoryUrl + '/' + RetrieveCurrentUserRoute;
            _logger.LogInformation("Set RetrieveCurrentUserEndpoint to [[{RetrieveCurrentUserEndpoint}]]", _retrieveCurrentUserEndpoint);

            _retrieveCurrentUserRegistrationsEndpoint =
                directoryUrl + '/' + RetrieveCurrentUserRegistrationsRoute;
            _logger.LogInformation(
                "Set RetrieveCurrentUserRegistrationsEndpoint to [[{RetrieveCurrentUserRegistrationsEndpoint}]]",
                _retrieveCurrentUserRegistrationsEndpoint);
        }

        /// <summary>
        /// Posts the birth date with the fixed UZI copy profile and returns the parsed body. The
        /// HTTP status is not checked, so the caller must use IsSuccess (ErrorCode 0) to tell
        /// success from an error body.
        /// </summary>
        public async Task<RegisterUserWithUziResponse> RegisterUserWithUzi(DateTime birthDate)
        {
            if (_httpClient == null)
            {
                _logger.LogCritical("HttpClient is null");
                throw new InvalidOperationException("HttpClient is null");
            }

            try
            {
                // With camelCase naming the body reads
                // {"birthDate":"1980-03-07","registrationProfile":...} for a birth date of 7 March
                // 1980.
                var data = new StringContent(JsonSerializer.Serialize(new RegisterUserWithUziRequest(birthDate),
                    JsonSerializerOptions)
                , Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_registerUserWithUziEndpoint, data);
                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RegisterUserWithUziResponse>(content, JsonSerializerOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogError("Failed to deserialize response to {RegisterUserWithUziResponseName}, exception: ${Exception}", nameof(RegisterUserWithUziResponse), ex);

                // A body that is not valid JSON for the model gives null instead of an exception,
                // so callers must handle a null result.
                return null;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Failed to register user with uzi: ${message}", ex.Message);
                // Only the message of the original exception is logged; the ConnectionException
                // thrown here carries no inner exception.
                throw new ConnectionException();
            }
        }

        /// <summary>
        /// Registers a certificate for the given user, always with the CopyUziPassToPass profile
        /// and country code "NL". Results and errors follow the same rules as RegisterUserWithUzi.
        /// </summary>
        public async Task<RegisterCertificateResponse> RegisterCertificate(Guid userId)
        {
            if (_httpClient == null)
            {
                _logger.LogCritical("HttpClient is null");
                throw new InvalidOperationException("HttpClient is null");
            }

            try
            {
                var data = new StringContent(JsonSerializer.Serialize(
                        new RegisterCertificateRequest(userId, CertificateRegistrationProfile.CopyUziPassToPass, "NL"),
                        JsonSerializerOptions)
                    , Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_registerCertificateEndpoint, data);
                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RegisterCertificateResponse>(content, JsonSerializerOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogError("Failed to deserialize response to {RegisterCertificateResponseName}, exception: ${Exception}", nameof(RegisterCertificateResponse), ex);

                return null;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Failed to register certificate with uzi: ${message}", ex.Message);
                throw new ConnectionException();
            }
        }

        /// <summary>
        ///     Calls the complete device preregistration
        /// </summary>
        /// <returns>Returns the response</returns>
        public async Task<CompleteDevicePreregistrationResponse> CompleteDevicePreregistration(string nonce)
        {
            if (_httpClient == null)
            {
                _logger.LogCritical("HttpClient is null");
                throw new InvalidOperationException("HttpClient is null");
            }

            try
            {
                // The nonce is sent as the request's Nonce property, serialized as "nonce".
                var data = new StringContent(JsonSerializer.Serialize(new CompleteDevicePreregistrationRequest() { Nonce = nonce}, JsonSerializerOptions)
                    , Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync(_completeDevicePreregistrationEndpoint, data);
                var content = await response.Content.ReadAsStringAsync();
                // The raw response body is also written to the console, besides being parsed.
                System.Console.WriteLine(content);
                return JsonSerializer.Deserialize<CompleteDevicePreregistrationResponse>(content, JsonSerializerOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogError("Failed to deserialize response to {CompleteDevicePreregistrationResponseName}, exception: ${Exception}", nameof(CompleteDevicePreregistrationResponse), ex);
                return null;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Failed to complete device preregistration: ${message}", ex.Message);
                throw new ConnectionException();
            }
        }

        /// <summary>
        ///     Calls the RetrieveCurrentUser service.
        /// </summary>
        /// <returns>Returns the response of the service</returns>
        public async Task<RetrieveCurrentUserResponse> RetrieveCurrentUser()
        {
            if (_httpClient == null)
            {
                _logger.LogCritical("HttpClient is null");
                throw new InvalidOperationException("HttpClient is null");
            }

            try
            {
                // Unlike the POST methods, this method has no JsonException handler, so a
                // malformed body propagates to the caller as JsonException.
                var response = await _httpClient.GetAsync(_retrieveCurrentUserEndpoint);
                var content = await response.Content.ReadAsStringAsync();
                return JsonSerializer.Deserialize<RetrieveCurrentUserResponse>(content, JsonSerializerOptions);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Failed to retrieve current user: ${message}", ex.Message);
                // A secure-channel failure in the inner WebException becomes TlsException, so
                // callers can tell a TLS handshake problem from other connection errors.
                if (ex.InnerException is WebException { Status: WebExceptionStatus.SecureChannelFailure })
                {
                    throw new TlsException();
                }

                throw new ConnectionException();
            }
        }

        /// <summary>
        /// Fetches the current user's registrations, filtered by status through a query parameter.
        /// </summary>
        public async Task<RetrieveCurrentUserRegistrationsResponse> RetrieveCurrentUserRegistrations(
            RegistrationStatus status)
        {
            if (_httpClient == null)
            {
                _logger.LogCritical("HttpClient is null");
                throw new InvalidOperationException("HttpClient is null");
            }

            try
            {
                var query = "?status=";

                // Pending produces "?status=pending"; any other status sends the parameter with no
                // value.
                if (status == RegistrationStatus.Pending)
                {
                    query += nameof(RegistrationStatus.Pending).ToLower();
                }

                var response = await _httpClient.GetAsync(
                    _retrieveCurrentUserRegistrationsEndpoint + query);

                var content = await response.Content.ReadAsStringAsync();
                // On a non-success status the body is read as an error object carrying ErrorCode,
                // and Registrations is filled only if that body contains it.
                if (!response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<RetrieveCurrentUserRegistrationsResponse>(content,
                        JsonSerializerOptions);
                }

                // On success the body is a JSON array of registrations; it is wrapped here, and
                // ErrorCode keeps its default of 0, so IsSuccess is true.
                return new RetrieveCurrentUserRegistrationsResponse()
                {
                    Registrations = JsonSerializer.Deserialize<List<Registration>>(content, JsonSerializerOptions)
                };
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError("Failed to retrieve current user registrations: ${message}", ex.Message);
                throw new ConnectionException();
            }
        }


        /// <summary>
        /// Shared by all calls. Property names are written and matched in camelCase, and with
        /// case-sensitive matching the JSON names must be camelCase. IncludeFields lets public
        /// fields such as Registrations take part. AllowReadingFromString accepts quoted numbers,
        /// so "errorCode":"0" reads as 0.
        /// </summary>
        private static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase, IncludeFields = true,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString
        };
    }
}
