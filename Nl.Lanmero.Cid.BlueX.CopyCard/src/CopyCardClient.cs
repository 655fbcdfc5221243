/*
 * Wraps the four XML-over-HTTP steps of a card copy and personalisation exchange behind
 * ICopyCardClient. Each method builds a request object and turns it into UTF-8 XML content. It
 * POSTs that content to the one base address, reads the reply body as text and hands it to the
 * matching ResponseParser method. The parser returns a typed response that holds either an Error,
 * read from an Error element in the reply, or the step's fields; a missing required field throws
 * instead. The client keeps no session state, so callers pass the user id, and the session id
 * where a step takes one, into every call themselves.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Nl.Lanmero.Cid.BlueX.CopyCard.Requests;
using Nl.Lanmero.Cid.BlueX.CopyCard.Responses;

namespace Nl.Lanmero.Cid.BlueX.CopyCard
{
    /// <summary>
    /// Each step returns a response whose IsSuccessful separates a server-reported error from a
    /// result. Transport, XML and field-validation failures come out as exceptions from the awaited
    /// task.
    /// </summary>
    public interface ICopyCardClient
    {
        Task<StartCopyResponse> StartCopy(string userId, string authorisationCode);
        Task<ContinueCopyResponse> ContinueCopy(string userId, string sessionId, string proofOfOwnership);
        Task<GenerateResponse> Generate(string userId, string sessionId, string pin);
        Task<StartPersonalisationResponse> StartPersonalisation(string userId, string sessionId);
    }

    public class CopyCardClient : ICopyCardClient
    {
        /// <summary>
        /// Owned by this instance and shared by all four calls. No base address is set on it, so
        /// each PostAsync passes _baseAddress explicitly.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Null when no logger factory is given; every log call uses ?. so logging is then skipped.
        /// </summary>
        private readonly ILogger? _logger;
        /// <summary>
        /// Every request goes to this single URI; only the XML body tells the server which step is
        /// meant.
        /// </summary>
        private readonly Uri _baseAddress;
        
        /// <summary>
        /// baseAddress is stored without any check, so a null value surfaces only at the first
        /// PostAsync.
        /// </summary>
        public CopyCardClient(Uri baseAddress, ILoggerFactory? loggerFactory = null)
        {
            _logger = loggerFactory?.CreateLogger<CopyCardClient>();
            _httpClient = new HttpClient();
            _baseAddress = baseAddress;
        }
        
        public async Task<StartCopyResponse> StartCopy(string userId, string authorisationCode)
        {
            // Only the user id is logged here; the authorisation code stays out of the log.
            _logger?.LogInformation("StartCopy user: [[{UserId}]]", userId);
            
            var request = new StartCopyRequest(userId, authorisationCode);
            
            var stringContent = request.ToStringContent();
            _logger?.LogInformation("StartCopy: Sending request to endpoint: [[{BaseAddress}]]", _baseAddress);
            try
            {
                // The status code is not checked. A non-success reply's body still goes to the
                // parser, so an empty or non-XML body ends in an XmlException from XElement.Parse.
                var response = await _httpClient.PostAsync(_baseAddress, stringContent);
                
                var content = await response.Content.ReadAsStringAsync();
                _logger?.LogInformation("StartCopy: Response status [[{ResponseStatusCode}]], content: [[{Content}]]", response.StatusCode, content);
                
                // A reply that contains an Error element returns a StartCopyResponse with
                // IsSuccessful false rather than throwing.
                return ResponseParser.ParseStartCopyResponse(content);
            }
            catch(Exception)
            {
                throw;
            }
        }

        public async Task<ContinueCopyResponse> ContinueCopy(string userId, string sessionId, string proofOfOwnership)
        {
            // The proof of ownership is passed on but never logged.
            _logger?.LogInformation("ContinueCopy: user: [[{UserId}]], session: [[{SessionId}]]", userId, sessionId);
            
            var request = new ContinueCopyRequest(userId, sessionId, proofOfOwnership);
            
            var stringContent = request.ToStringContent();
            _logger?.LogInformation("ContinueCopy: Sending request to endpoint [[{BaseAddress}]]", _baseAddress);
            try
            {
                var response = await _httpClient.PostAsync(_baseAddress, stringContent);
                
                var content = await response.Content.ReadAsStringAsync();
                // The status is only logged; parsing below runs whatever it is.
                _logger?.LogInformation("ContinueCopy: Result status [[{ResponseStatusCode}]], content: [[{Content}]]", response.StatusCode, content);
                
                return ResponseParser.ParseContinueCopyResponse(content);
            }
            catch(Exception)
            {
                throw;
            }
        }

        public async Task<GenerateResponse> Generate(string userId, string sessionId, string pin)
        {
            _logger?.LogInformation("Generate: user: [[{UserId}]], session: [[{SessionId}]]", userId, sessionId);
            
            // The PIN goes only into the request body and is not logged.
            var request = new GenerateRequest(userId, sessionId, pin);
            
            var stringContent = request.ToStringContent();
            _logger?.LogInformation("Generate: Sending request to endpoint [[{BaseAddress}]]", _baseAddress);
            try
            {
                var response = await _httpClient.PostAsync(_baseAddress, stringContent);
                
                var content = await response.Content.ReadAsStringAsync();
                // Only the status is logged here. The response body, which carries the PUK,
                // ReaderName and Secret fields, is not written to the log.
                _logger?.LogInformation("Generate: Result status [[{ResponseStatusCode}]]", response.StatusCode);
                
                return ResponseParser.ParseGenerateResponse(content);
            }
            catch(Exception)
            {
                throw;
            }
        }

        public async Task<StartPersonalisationResponse> StartPersonalisation(string userId, string sessionId)
        {
            _logger?.LogInformation("StartPersonalisation: user: [[{UserId}]], session: [[{SessionId}]]", userId, sessionId);
            
            var request = new StartPersonalisationRequest(userId, sessionId);
            
            var stringContent = request.ToStringContent();
            // StringContent keeps its bytes in memory, so reading it here for the log leaves it
            // intact for the PostAsync below.
            _logger?.LogInformation("StartPersonalisation: Sending request to endpoint [[{BaseAddress}]], stringContent: [[{ReadAsStringAsync}]]", _baseAddress, await stringContent.ReadAsStringAsync());
            try
            {
                var response = await _httpClient.PostAsync(_baseAddress, stringContent);
                
                var content = await response.Content.ReadAsStringAsync();
                _logger?.LogInformation("StartPersonalisation: Result status [[{ResponseStatusCode}]], content: [[{Content}]]", response.StatusCode, content);
                
                // A successful result keeps the whole raw reply as its Content.
                return ResponseParser.ParseStartPersonalisationResponse(content);
            }
            catch(Exception)
            {
                throw;
            }
        }
    }

    /// <summary>
    /// All four parsers share the same opening steps: parse the XML, read the Version attribute and
    /// Statement element from the root, and return an error response as soon as an Error child
    /// exists. Only after that are step-specific fields read and, for StartCopy and Generate,
    /// checked.
    /// </summary>
    public static class ResponseParser
    {
        public static StartCopyResponse ParseStartCopyResponse(string responseXml)
        {
            // XElement.Parse throws XmlException on empty or malformed text, and callers receive
            // it unchanged.
            var root = XElement.Parse(responseXml);

            // A missing Version attribute counts as 0. A present but non-numeric value such as
            // "v1" makes int.Parse throw FormatException.
            var version = int.Parse(root.Attribute(Fields.Version)?.Value ?? "0");
            var statement = root.Element(Fields.Statement)?.Value;
            // An Error element takes precedence: when it is present, the other fields are neither
            // read nor validated.
            var xError = root.Element("Error");
            if (xError != null)
            {
                // Missing ErrorCode or Description children are replaced with bracketed
                // placeholder text, so Error.Code and Error.Description are never null here.
                var errorCode = xError.Element("ErrorCode")?.Value ?? "[[Empty error code]]";
                var errorDescription = xError.Element("Description")?.Value ?? "[[Empty error description]]";
                return new StartCopyResponse(version, statement, new Error(errorCode, errorDescription));
            }
            
            // UserID and SessionID are not validated and may be null in a successful response.
            var userId = root.Element(Fields.UserID)?.Value;
            var sessionId = root.Element(Fields.SessionID)?.Value;
            var uid = root.Element(Fields.UniqueID)?.Value;
            var iat = root.Element(Fields.IssuedAt)?.Value;

            // uid and iat are checked in this order, and the first failing check throws
            // ArgumentException.
            if (string.IsNullOrEmpty(uid))
            {
                throw new ArgumentException("uid field not found or empty");
            }
            if (string.IsNullOrEmpty(iat))
            {
                throw new ArgumentException("iat field not found or empty");
            }
            // For example, iat "12345" yields 12345, while "17.5" or a value beyond the range of
            // long fails TryParse and becomes an ArgumentException.
            if (!long.TryParse(iat, out var issuedAtSeconds))
            {
                throw new ArgumentException("failed to parse iat field to long");
            }
            
            return new StartCopyResponse(version, statement, userId, sessionId, uid, issuedAtSeconds);
        }
        
        public static ContinueCopyResponse ParseContinueCopyResponse(string responseXml)
        {
            var root = XElement.Parse(responseXml);

            var version = int.Parse(root.Attribute(Fields.Version)?.Value ?? "0");
            var statement = root.Element(Fields.Statement)?.Value;
            var xError = root.Element("Error");
            if (xError != null)
            {
                var errorCode = xError.Element("ErrorCode")?.Value ?? "[[Empty error code]]";
                var errorDescription = xError.Element("Description")?.Value ?? "[[Empty error description]]";
                return new ContinueCopyResponse(version, statement, new Error(errorCode, errorDescription));
            }
            
            // Neither id is checked, so both may be null.
            var userId = root.Element(Fields.UserID)?.Value;
            var sessionId = root.Element(Fields.SessionID)?.Value;
            
            // The arguments go session first, then user, which matches the ContinueCopyResponse
            // constructor order.
            return new ContinueCopyResponse(version, statement, sessionId, userId);
        }
        
        public static GenerateResponse ParseGenerateResponse(string responseXml)
        {
            var root = XElement.Parse(responseXml);

            var version = int.Parse(root.Attribute(Fields.Version)?.Value ?? "0");
            var statement = root.Element(Fields.Statement)?.Value;
            var xError = root.Element("Error");
            if (xError != null)
            {
                var errorCode = xError.Element("ErrorCode")?.Value ?? "[[Empty error code]]";
                var errorDescription = xError.Element("Description")?.Value ?? "[[Empty error description]]";
                return new GenerateResponse(version, statement, new Error(errorCode, errorDescription));
            }
            
            var userId = root.Element(Fields.UserID)?.Value;
            var sessionId = root.Element(Fields.SessionID)?.Value;
            // ReaderName and Secret are read the same way as PUK; all three are required below.
            var puk = root.Element(Fields.PUK)?.Value;
            var readerName = root.Element(Fields.ReaderName)?.Value;
            var secret = root.Element(Fields.Secret)?.Value;

            // PUK, ReaderName and Secret must each be non-empty. They are checked in this order,
            // and the first missing one throws ArgumentException.
            if (string.IsNullOrEmpty(puk))
            {
                throw new ArgumentException("PUK field not found or empty");
            }
            if (string.IsNullOrEmpty(readerName))
            {
                throw new ArgumentException("ReaderName field not found or empty");
            }
            if (string.IsNullOrEmpty(secret))
            {
                throw new ArgumentException("Secret field not found or empty");
            }
            
            return new GenerateResponse(version, statement, userId, sessionId, puk, readerName, secret);
        }

        public static StartPersonalisationResponse ParseStartPersonalisationResponse(string responseXml)
        {
            var root = XElement.Parse(responseXml);

            var version = int.Parse(root.Attribute(Fields.Version)?.Value ?? "0");
            var statement = root.Element(Fields.Statement)?.Value;
            var xError = root.Element("Error");
            if (xError != null)
            {
                var errorCode = xError.Element("ErrorCode")?.Value ?? "[[Empty error code]]";
                var errorDescription = xError.Element("Description")?.Value ?? "[[Empty error description]]";
                return new StartPersonalisationResponse(version, statement, new Error(errorCode, errorDescription));
            }

            // No fields are extracted on success; the whole raw reply text, root element included,
            // becomes Content.
            return new StartPersonalisationResponse(version, statement, responseXml);
        }
    }
}
