// Stand-in for the Crestron SDK, used only to build and run the library off the control processor.
using System;
using Crestron.SimplSharp.Net.Http;

namespace Crestron.SimplSharp.Net.Https {
    public enum RequestType { Get, Post, Put, Delete, Patch }
    public enum HTTPS_CALLBACK_ERROR { COMPLETED = 0, NETWORK_ERROR = 1, TIMEOUT = 2, ABORTED = 3 }
    public delegate void HttpsClientResponseCallback(HttpsClientResponse response, HTTPS_CALLBACK_ERROR error);

    /// <summary>
    /// This stub keeps the URL text exactly as given, with null stored as empty text, and neither
    /// parses nor validates it. Crestron's UrlParser splits the URL into parts such as host, port
    /// and path.
    /// </summary>
    public sealed class UrlParser {
        private readonly string _url;
        public UrlParser(string url) { _url = url ?? string.Empty; }
        public override string ToString() => _url;
    }

    public sealed class HttpsClientRequest {
        public UrlParser Url { get; set; }
        public RequestType RequestType { get; set; }
        public bool KeepAlive { get; set; } = true;
        public string ContentString { get; set; }
        public RequestHeaders Header { get; } = new RequestHeaders();
    }

    public sealed class HttpsClientResponse : IDisposable {
        internal HttpsClientResponse(int code, string content) { Code = code; ContentString = content; }
        public int Code { get; }
        public string ContentString { get; }
        public void Dispose() { }
    }

    public sealed class HttpsClient : IDisposable {
        public enum DISPATCHASYNC_ERROR { PENDING = 0, INVALID_PARAMETER = 1, CLIENT_DISPOSED = 2 }
        private readonly HttpEngine _engine = new HttpEngine();
        public bool TimeoutEnabled { get; set; }
        public int Timeout { get; set; } = 60; // seconds
        public bool KeepAlive { get; set; } = true;
        public bool AllowAutoRedirect { get; set; } = true;
        public bool PeerVerification { get; set; } = true;
        public bool HostVerification { get; set; } = true;

        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request, HttpsClientResponseCallback callback) {
            if (request?.Url == null || callback == null) return DISPATCHASYNC_ERROR.INVALID_PARAMETER;
            return (DISPATCHASYNC_ERROR)_engine.Send(request.Url.ToString(), request.RequestType.ToString().ToUpperInvariant(), request.Header, request.ContentString,
                KeepAlive && request.KeepAlive, TimeoutEnabled ? Timeout : 0, AllowAutoRedirect, PeerVerification, HostVerification,
                (code, text, outcome) => callback(outcome == HttpOutcome.Completed ? new HttpsClientResponse(code, text) : null, (HTTPS_CALLBACK_ERROR)outcome));
        }

        public void Abort() => _engine.Abort();
        public void Dispose() => _engine.Dispose();
    }
}
