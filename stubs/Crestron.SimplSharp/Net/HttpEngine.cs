// Stand-in for the Crestron SDK, used only to build and run the library off the control processor.
using System;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net {
    // The values match the public callback and dispatch enums of Http and Https.
    internal enum HttpOutcome { Completed = 0, NetworkError = 1, Timeout = 2, Aborted = 3 }
    internal enum HttpDispatch { Pending = 0, InvalidParameter = 1, Disposed = 2 }

    // Sender shared by HttpClient and HttpsClient, built on System.Net.Http.
    internal sealed class HttpEngine : IDisposable {
        private readonly object _gate = new object();
        private CancellationTokenSource _abort = new CancellationTokenSource();
        private HttpClient _client;
        private int _clientKey = -1;
        private bool _disposed;

        // Returns at once; done then runs once on a pool thread, with status and body for any
        // HTTP response, or with a failure outcome.
        public HttpDispatch Send(string url, string method, RequestHeaders header, string body, bool keepAlive, int timeoutSeconds, bool redirect, bool peer, bool host, Action<int, string, HttpOutcome> done) {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return HttpDispatch.InvalidParameter;
            HttpClient client;
            CancellationToken abort;
            lock (_gate) {
                if (_disposed) return HttpDispatch.Disposed;
                client = GetClient(redirect, peer, host);
                abort = _abort.Token;
            }
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), uri);
            if (body != null) message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            foreach (var pair in header.Values)
                if (!message.Headers.TryAddWithoutValidation(pair.Key, pair.Value) && message.Content != null) message.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            if (!string.IsNullOrEmpty(header.ContentType) && message.Content != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", header.ContentType);
            if (!keepAlive) message.Headers.ConnectionClose = true;
            Task.Run(async () => {
                int code = 0;
                string text = null;
                HttpOutcome outcome = HttpOutcome.Completed;
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(abort)) {
                    if (timeoutSeconds > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    try {
                        using (HttpResponseMessage response = await client.SendAsync(message, cts.Token).ConfigureAwait(false)) {
                            code = (int)response.StatusCode;
                            text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    } catch (Exception) {
                        outcome = abort.IsCancellationRequested ? HttpOutcome.Aborted : cts.IsCancellationRequested ? HttpOutcome.Timeout : HttpOutcome.NetworkError;
                    }
                }
                message.Dispose();
                done(code, text, outcome);
            });
            return HttpDispatch.Pending;
        }

        // Cancels the requests in flight; later requests go out as usual.
        public void Abort() {
            CancellationTokenSource old;
            lock (_gate) { old = _abort; _abort = new CancellationTokenSource(); }
            old.Cancel();
        }

        public void Dispose() {
            HttpClient client;
            lock (_gate) { if (_disposed) return; _disposed = true; client = _client; _client = null; }
            Abort();
            client?.Dispose();
        }

        private HttpClient GetClient(bool redirect, bool peer, bool host) {
            int key = (redirect ? 1 : 0) | (peer ? 2 : 0) | (host ? 4 : 0);
            if (_client != null && key == _clientKey) return _client;
            // Cookies are off so a Cookie header set by the caller goes out as given.
            var handler = new HttpClientHandler { AllowAutoRedirect = redirect, UseCookies = false };
            if (!peer || !host)
                handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => !peer || (errors & ~SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.None;
            // A client built for older settings is left to finish its requests.
            _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            _clientKey = key;
            return _client;
        }
    }
}
