/*
 * Bridges HttpClient to HttpWebRequest. SendAsync copies the request's URI, method, user agent and
 * body onto a new HttpWebRequest and adds the certificate given to the constructor. It turns the
 * HttpWebResponse, including one with an error status, back into an HttpResponseMessage whose body
 * is fully buffered. A failure without a response becomes HttpRequestException, or
 * OperationCanceledException when the token was cancelled.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Nl.Lanmero.Cid.Client.Sdk.Web.Rest
{
    /// <summary>
    /// Sends the HttpClient's requests as HttpWebRequests, which present the client certificate
    /// as it is. (The framework's HttpClientHandler does the same on Windows; Mono's leaves out a
    /// client certificate that has extensions, as every card certificate has.)
    /// </summary>
    internal sealed class WebRequestMessageHandler : HttpMessageHandler
    {
        /// <summary>
        /// May be null; then no client certificate is added.
        /// </summary>
        private readonly X509Certificate2 _clientCertificate;

        public WebRequestMessageHandler(X509Certificate2 clientCertificate)
        {
            _clientCertificate = clientCertificate;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(request.RequestUri);
            webRequest.Method = request.Method.Method;
            // The web request never times out by itself; ending a call is left to the cancellation
            // token, whose registration below aborts the request.
            webRequest.Timeout = Timeout.Infinite;
            webRequest.UserAgent = request.Headers.UserAgent.ToString();
            // One event request per session stays open; the default of two connections per server
            // would hold every other call behind them.
            webRequest.ServicePoint.ConnectionLimit = 64;
            if (_clientCertificate != null)
                webRequest.ClientCertificates.Add(_clientCertificate);

            // Abort makes a pending GetRequestStreamAsync or GetResponseAsync fail with a
            // WebException; the registration lasts until the response body has been copied.
            using (cancellationToken.Register(webRequest.Abort))
            {
                var body = request.Content == null ? new byte[0] : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                // A POST without content still writes an empty body with ContentLength 0; other
                // methods without content open no request stream.
                if (request.Content != null || request.Method == HttpMethod.Post)
                {
                    webRequest.ContentType = request.Content?.Headers.ContentType?.ToString();
                    webRequest.ContentLength = body.Length;
                    using (var stream = await webRequest.GetRequestStreamAsync().ConfigureAwait(false))
                        await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
                }

                HttpWebResponse webResponse;
                try
                {
                    webResponse = (HttpWebResponse)await webRequest.GetResponseAsync().ConfigureAwait(false);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
                {
                    // An HTTP error status such as 404 or 500 arrives as a WebException that
                    // carries the response; it is returned as a normal response with that status
                    // instead of being thrown.
                    webResponse = errorResponse;
                }
                catch (WebException ex)
                {
                    // When the WebException came from an Abort by the token, this throws
                    // OperationCanceledException instead of the wrapped error.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new HttpRequestException(ex.Message, ex);
                }

                using (webResponse)
                using (var stream = webResponse.GetResponseStream())
                {
                    // The whole body is copied into memory before returning, so this call
                    // completes only when the server ends the response body.
                    var content = new MemoryStream();
                    await stream.CopyToAsync(content, 81920, cancellationToken).ConfigureAwait(false);
                    var response = new HttpResponseMessage(webResponse.StatusCode) { RequestMessage = request, Content = new ByteArrayContent(content.ToArray()) };
                    if (webResponse.ContentType != null)
                        response.Content.Headers.TryAddWithoutValidation("Content-Type", webResponse.ContentType);
                    return response;
                }
            }
        }
    }
}
