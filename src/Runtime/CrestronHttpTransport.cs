/*
 * Sends API requests to a device through Crestron's HTTP or HTTPS client and keeps a reconnecting
 * WebSocket open for realtime codec events. Configure normalises the endpoint, stops any realtime
 * session and builds one client, HTTP or HTTPS, under _sync. Send wraps the caller's callback so
 * it fires at most once, whether the result comes from the client's callback, a refused dispatch
 * or an exception. StartRealtime turns the configured base URL into a ws or wss URL and hands it
 * to a nested socket client that reassembles text frames, sends heartbeats and retries after
 * failures. Abort and Dispose stop realtime first, then abort or release the HTTP client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronWebSocketClient;
using Crestron.SimplSharp.Net;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Torsaren.N40Plus.Core;

namespace Torsaren.N40Plus.Runtime {
    public sealed class CrestronHttpTransport : ITransport, IRealtimeTransport {
        /// <summary>
        /// Guards the configuration fields, both HTTP clients, _codecSocket and _disposed; the
        /// socket client's callbacks run under its own _gate instead.
        /// </summary>
        private readonly object _sync = new object();
        private CodecSocketClient _codecSocket;
        private string _baseUrl;
        private bool _useHttps;
        private bool _allowSelfSigned;
        private bool _disposed;
        private HttpClient _http;
        private HttpsClient _https;
        public void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status) {
            CodecSocketClient client;
            lock (_sync) { ThrowIfDisposed(); if (_codecSocket != null) return; var uri = new UriBuilder(_baseUrl) { Scheme = _useHttps ? "wss" : "ws", Path = "/api_event/codec/websocket/ws", Query = string.Empty, Fragment = string.Empty }.Uri.AbsoluteUri; client = new CodecSocketClient(uri, _useHttps, _allowSelfSigned, message, status); _codecSocket = client; }
            // Started after the lock is released, so connecting never runs while _sync is held.
            client.Start();
        }
        /// <summary>
        /// Detaches the client under the lock and disposes it outside; a second call finds null and
        /// does nothing.
        /// </summary>
        public void StopRealtime() { CodecSocketClient client; lock (_sync) { client = _codecSocket; _codecSocket = null; } if (client != null) client.Dispose(); }
        /// <summary>
        /// Owns at most one WebSocketClient at a time. _socket marks the current one, and each
        /// callback checks Current(socket) first, so events from a replaced or stopped socket are
        /// dropped. One timer is reused as connect timeout, heartbeat and retry delay, and each
        /// re-arm disposes the previous timer.
        /// </summary>
        private sealed class CodecSocketClient : IDisposable {
            private readonly string _url; private readonly bool _ssl, _allowSelfSigned; private readonly RealtimeMessageHandler _message; private readonly RealtimeStatusHandler _status;
            private WebSocketClient _socket; private Timer _timer; private bool _stopped; private readonly object _gate = new object(); private readonly MemoryStream _incoming = new MemoryStream();
            public CodecSocketClient(string url, bool ssl, bool allowSelfSigned, RealtimeMessageHandler message, RealtimeStatusHandler status) { _url = url; _ssl = ssl; _allowSelfSigned = allowSelfSigned; _message = message; _status = status; }
            public void Start() {
                // If StartAttempt throws after installing a socket, Fail retires it and schedules
                // the retry; if none was installed, the 10 s retry is armed here. A stopped client
                // returns without reporting anything.
                try { StartAttempt(); } catch {
                    WebSocketClient retire;
                    lock (_gate) { if (_stopped) return; retire = _socket; if (retire == null) { if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { Start(); }, null, 10000, Timeout.Infinite); } }
                    if (retire != null) Fail(retire); else _status(false, "Codec WebSocket unavailable");
                }
            }
            private void StartAttempt() {
                WebSocketClient socket;
                // Returns if stopped or a socket is already current, so overlapping Start calls
                // cannot create two sockets. WebSocket keep-alive is off; liveness comes from the
                // 30 s heartbeat, and certificate checks are skipped when self-signed certificates
                // are allowed.
                lock (_gate) { if (_stopped || _socket != null) return; socket = new WebSocketClient { URL = _url, SSL = _ssl, VerifyServerCertificate = !_allowSelfSigned, KeepAlive = false }; _socket = socket; _incoming.SetLength(0L); }
                // On success the connect timeout is replaced by the heartbeat timer, the first
                // receive is posted and one heartbeat goes out at once; any other result code
                // fails the socket.
                socket.ConnectionCallBack = delegate(WebSocketClient.WEBSOCKET_RESULT_CODES error) { if (!Current(socket)) return 0; if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS) Fail(socket); else { _status(true, "Codec WebSocket connected"); ArmHeartbeat(socket); Receive(socket); Heartbeat(socket); } return 0; };
                // Handles one frame per call, then posts the next ReceiveAsync at the end, so
                // receiving is a chain of single reads that ends when Fail replaces the socket.
                socket.ReceiveCallBack = delegate(byte[] data, uint length, WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, WebSocketClient.WEBSOCKET_RESULT_CODES error) {
                    if (!Current(socket)) return 0;
                    if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS || opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE) Fail(socket);
                    else {
                        string publish = null;
                        if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME || opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CONTINUATION) {
                            lock (_gate) {
                                // The socket may have changed since the Current check, so it is
                                // checked again under _gate. A TEXT_FRAME starts a new message and
                                // discards leftovers of an unfinished one; CONTINUATION appends.
                                if (_socket != socket || _stopped) return 0; if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME) _incoming.SetLength(0L);
                                // A frame that would take the buffer past 262144 bytes drops the
                                // whole message: 262000 buffered plus a 200 byte frame gives
                                // 262200, so the buffer is cleared.
                                if (data != null && length <= data.Length && _incoming.Length + length <= 262144L) {
                                    // After each append the whole buffer is decoded and offered to
                                    // TryNormalize; only accepted text is published and cleared,
                                    // so a message split over frames is published once its joined
                                    // text is accepted.
                                    _incoming.Write(data, 0, (int)length); var text = Encoding.UTF8.GetString(_incoming.ToArray()); JsonValue normalized; if (RealtimeCodecProjection.TryNormalize(text, 0L, out normalized)) { publish = text; _incoming.SetLength(0L); }
                                } else _incoming.SetLength(0L);
                            }
                        } else if (opcode == WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING) {
                            // Echoes the ping payload as a pong. If the send throws, the socket
                            // fails, and the Current checks below then skip publishing and the
                            // next receive.
                            try { socket.SendAsync(data, length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PONG); } catch { Fail(socket); }
                        }
                        // The handler runs outside _gate, and the next read is posted only after
                        // it returns.
                        if (publish != null && Current(socket)) _message(publish); Receive(socket);
                    }
                    return 0; };
                // Only failed sends matter; a success needs no action.
                socket.SendCallBack = delegate(WebSocketClient.WEBSOCKET_RESULT_CODES error) { if (error != WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS) { Fail(socket); } return 0; };
                // Armed after the callbacks are attached and before ConnectAsync: if the socket is
                // still current but unconnected after 15 s, it is failed and a retry follows.
                lock (_gate) { if (_stopped || _socket != socket) return; if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { if (Current(socket) && !socket.Connected) Fail(socket); }, null, 15000, Timeout.Infinite); }
                // PENDING counts as accepted because the outcome arrives through
                // ConnectionCallBack.
                try { if (Current(socket) && !Accepted(socket.ConnectAsync())) Fail(socket); } catch { Fail(socket); }
            }
            private void Receive(WebSocketClient socket) { if (!Current(socket)) return; try { if (!Accepted(socket.ReceiveAsync())) Fail(socket); } catch { Fail(socket); } }
            /// <summary>
            /// Replaces the connect timeout with a heartbeat every 30 s, tied to this socket so it
            /// stops acting once the socket is replaced.
            /// </summary>
            private void ArmHeartbeat(WebSocketClient socket) { lock (_gate) { if (_stopped || _socket != socket) return; if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { Heartbeat(socket); }, null, 30000, 30000); } }
            /// <summary>
            /// A refused or throwing send fails the socket; errors that come later arrive through
            /// SendCallBack.
            /// </summary>
            private void Heartbeat(WebSocketClient socket) { if (!Current(socket)) return; var bytes = Encoding.UTF8.GetBytes("{\"heartbeat\":true}"); try { if (!Accepted(socket.SendAsync(bytes, (uint)bytes.Length, WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME))) Fail(socket); } catch { Fail(socket); } }
            private void Fail(WebSocketClient socket) {
                // Only the first Fail for the current socket acts; later calls for the same socket
                // return here, so one failure gives one retry and one status report. Clearing
                // _socket lets the next StartAttempt build a new socket after 10 s.
                lock (_gate) { if (_stopped || _socket != socket) return; _socket = null; _incoming.SetLength(0L); if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { Start(); }, null, 10000, Timeout.Infinite); }
                // Disposal and the status report happen outside _gate.
                Retire(socket); _status(false, "Codec WebSocket unavailable");
            }
            private bool Current(WebSocketClient socket) { lock (_gate) { return !_stopped && _socket == socket; } }
            private static bool Accepted(WebSocketClient.WEBSOCKET_RESULT_CODES code) { return code == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS || code == WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING; }
            /// <summary>
            /// Disposal is queued on the thread pool instead of running on the calling thread,
            /// which is often one of this socket's callbacks; exceptions while disposing are
            /// swallowed.
            /// </summary>
            private static void Retire(WebSocketClient socket) { ThreadPool.QueueUserWorkItem(delegate { try { socket.Dispose(); } catch { } }); }
            /// <summary>
            /// _stopped is set first so any pending timer or callback finds it and does nothing; no
            /// status is reported on stop.
            /// </summary>
            public void Dispose() { WebSocketClient retire; lock (_gate) { _stopped = true; retire = _socket; _socket = null; if (_timer != null) _timer.Dispose(); _timer = null; _incoming.SetLength(0L); } if (retire != null) Retire(retire); }
        }

        /// <summary>
        /// Interlocked.Exchange lets only the first Complete reach the callback; a later one, such
        /// as the client's callback after a refused dispatch was already reported, is dropped.
        /// </summary>
        private sealed class Completion {
            private readonly TransportCallback _callback;
            private int _completed;

            public Completion(TransportCallback callback) {
                _callback = callback;
            }

            public void Complete(TransportResponse response) {
                if (Interlocked.Exchange(ref _completed, 1) == 0)
                    _callback(response);
            }
        }

        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned) {
            if (string.IsNullOrEmpty(endpoint))
                throw new ArgumentException("Endpoint is required.");
            // Realtime is stopped before the endpoint changes and is not restarted; StartRealtime
            // must be called again.
            StopRealtime();

            string baseUrl = endpoint.Trim().TrimEnd('/');
            if (baseUrl.IndexOf("://", StringComparison.Ordinal) < 0)
                baseUrl = (useHttps ? "https://" : "http://") + baseUrl;
            if (useHttps && baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                baseUrl = "https://" + baseUrl.Substring(7);

            lock (_sync) {
                ThrowIfDisposed();
                _baseUrl = baseUrl;
                _useHttps = useHttps || baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                _allowSelfSigned = allowSelfSigned;
                // The old client is aborted and disposed first, which cancels its outstanding
                // requests.
                DisposeClients();
                if (_useHttps) {
                    _https = new HttpsClient();
                    _https.TimeoutEnabled = true;
                    _https.Timeout = 10;
                    _https.KeepAlive = true;
                    // Redirects are not followed, so a 3xx response reaches the caller as is.
                    _https.AllowAutoRedirect = false;
                    // Peer and host verification are both turned off when self-signed certificates
                    // are allowed.
                    _https.PeerVerification = !_allowSelfSigned;
                    _https.HostVerification = !_allowSelfSigned;
                } else {
                    _http = new HttpClient();
                    _http.TimeoutEnabled = true;
                    _http.Timeout = 10;
                    _http.KeepAlive = true;
                    _http.AllowAutoRedirect = false;
                }
            }
        }

        /// <summary>
        /// Null arguments throw; every other failure, including a missing Configure, reaches the
        /// callback as an error response. In those failure paths the callback runs on the calling
        /// thread while _sync is held.
        /// </summary>
        public void Send(ApiRequest request, TransportCallback callback) {
            if (request == null)
                throw new ArgumentNullException("request");
            if (callback == null)
                throw new ArgumentNullException("callback");

            lock (_sync) {
                ThrowIfDisposed();
                Completion once = new Completion(callback);
                try {
                    if (string.IsNullOrEmpty(_baseUrl))
                        throw new InvalidOperationException("Transport is not configured.");
                    if (_useHttps)
                        SendHttps(request, once.Complete);
                    else
                        SendHttp(request, once.Complete);
                } catch (Exception ex) {
                    once.Complete(ExceptionResponse(ex));
                }
            }
        }

        private void SendHttp(ApiRequest source, TransportCallback callback) {
            HttpClientRequest request = new HttpClientRequest();
            request.Url = new Crestron.SimplSharp.Net.Http.UrlParser(Join(source.Path));
            request.RequestType = ParseHttpMethod(source.Method);
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(source.Body))
                request.ContentString = source.Body;
            if (!string.IsNullOrEmpty(source.ContentType))
                request.Header.ContentType = source.ContentType;
            foreach (KeyValuePair<string, string> header in source.Headers)
                request.Header.SetHeaderValue(header.Key, header.Value);

            // A missing response, status 0 or any error other than COMPLETED sets ErrorMessage,
            // but a received status and body are kept. The response is disposed before the
            // callback runs.
            HttpClient.DISPATCHASYNC_ERROR dispatchError = _http.DispatchAsync(request, delegate(HttpClientResponse response, HTTP_CALLBACK_ERROR error) {
                TransportResponse result = new TransportResponse();
                try {
                    if (response != null) {
                        result.StatusCode = response.Code;
                        result.Body = response.ContentString;
                    }
                    if (response == null || result.StatusCode == 0 || error != HTTP_CALLBACK_ERROR.COMPLETED) {
                        result.ErrorMessage = SafeError(error.ToString());
                        result.TimedOut = ContainsTimeout(result.ErrorMessage);
                    }
                } catch (Exception ex) {
                    result = ExceptionResponse(ex);
                } finally {
                    if (response != null)
                        response.Dispose();
                }
                callback(result);
            });

            // Only PENDING means the request was queued; any other value is reported at once, and
            // Completion drops a later callback from the client.
            if (dispatchError != HttpClient.DISPATCHASYNC_ERROR.PENDING)
                callback(new TransportResponse { ErrorMessage = "HTTP dispatch failed: " + dispatchError.ToString() });
        }

        private void SendHttps(ApiRequest source, TransportCallback callback) {
            HttpsClientRequest request = new HttpsClientRequest();
            request.Url = new Crestron.SimplSharp.Net.Https.UrlParser(Join(source.Path));
            request.RequestType = ParseHttpsMethod(source.Method);
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(source.Body))
                request.ContentString = source.Body;
            if (!string.IsNullOrEmpty(source.ContentType))
                request.Header.ContentType = source.ContentType;
            foreach (KeyValuePair<string, string> header in source.Headers)
                request.Header.SetHeaderValue(header.Key, header.Value);

            // Mirrors SendHttp with the HTTPS types; changes to one belong in both.
            HttpsClient.DISPATCHASYNC_ERROR dispatchError = _https.DispatchAsync(request, delegate(HttpsClientResponse response, HTTPS_CALLBACK_ERROR error) {
                TransportResponse result = new TransportResponse();
                try {
                    if (response != null) {
                        result.StatusCode = response.Code;
                        result.Body = response.ContentString;
                    }
                    if (response == null || result.StatusCode == 0 || error != HTTPS_CALLBACK_ERROR.COMPLETED) {
                        result.ErrorMessage = SafeError(error.ToString());
                        result.TimedOut = ContainsTimeout(result.ErrorMessage);
                    }
                } catch (Exception ex) {
                    result = ExceptionResponse(ex);
                } finally {
                    if (response != null)
                        response.Dispose();
                }
                callback(result);
            });

            if (dispatchError != HttpsClient.DISPATCHASYNC_ERROR.PENDING)
                callback(new TransportResponse { ErrorMessage = "HTTPS dispatch failed: " + dispatchError.ToString() });
        }

        /// <summary>
        /// Only the exception's type name is used, never its message; the timeout and TLS flags are
        /// inferred from that name, so a type name containing "Certificate" or "Authentication"
        /// sets TlsFailure.
        /// </summary>
        private static TransportResponse ExceptionResponse(Exception exception) {
            string message = exception.GetType().Name;
            return new TransportResponse {
                ErrorMessage = "Crestron transport failed: " + message,
                TimedOut = ContainsTimeout(message),
                TlsFailure = message.IndexOf("Certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0
            };
        }

        private static Crestron.SimplSharp.Net.Http.RequestType ParseHttpMethod(string method) {
            // Case-insensitive: "patch" maps to Patch, while null or any other method, such as
            // HEAD, falls back to GET.
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST") return Crestron.SimplSharp.Net.Http.RequestType.Post;
            if (value == "PUT") return Crestron.SimplSharp.Net.Http.RequestType.Put;
            if (value == "DELETE") return Crestron.SimplSharp.Net.Http.RequestType.Delete;
            if (value == "PATCH") return Crestron.SimplSharp.Net.Http.RequestType.Patch;
            return Crestron.SimplSharp.Net.Http.RequestType.Get;
        }

        private static Crestron.SimplSharp.Net.Https.RequestType ParseHttpsMethod(string method) {
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST") return Crestron.SimplSharp.Net.Https.RequestType.Post;
            if (value == "PUT") return Crestron.SimplSharp.Net.Https.RequestType.Put;
            if (value == "DELETE") return Crestron.SimplSharp.Net.Https.RequestType.Delete;
            if (value == "PATCH") return Crestron.SimplSharp.Net.Https.RequestType.Patch;
            return Crestron.SimplSharp.Net.Https.RequestType.Get;
        }

        /// <summary>
        /// Cancels outstanding requests but keeps the client, so Send works again afterwards; after
        /// Dispose it only stops realtime.
        /// </summary>
        public void Abort() {
            StopRealtime();
            lock (_sync) {
                if (_disposed)
                    return;
                if (_http != null)
                    _http.Abort();
                if (_https != null)
                    _https.Abort();
            }
        }

        public void Dispose() {
            // Realtime is stopped even when already disposed; a second call does nothing else.
            StopRealtime();
            lock (_sync) {
                if (_disposed)
                    return;
                _disposed = true;
                DisposeClients();
            }
        }

        private void DisposeClients() {
            if (_http != null) {
                _http.Abort();
                _http.Dispose();
                _http = null;
            }
            if (_https != null) {
                _https.Abort();
                _https.Dispose();
                _https = null;
            }
        }

        private string Join(string path) {
            // "status" and "/status" both give base + "/status"; null gives base + "/".
            return _baseUrl + (path != null && path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + (path ?? string.Empty));
        }

        private static bool ContainsTimeout(string value) {
            return !string.IsNullOrEmpty(value) && value.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string SafeError(string value) {
            if (string.IsNullOrEmpty(value))
                return "Transport error.";
            // Cuts long text to 256 characters; empty input gets a fixed message.
            return value.Length > 256 ? value.Substring(0, 256) : value;
        }

        private void ThrowIfDisposed() {
            if (_disposed)
                throw new ObjectDisposedException("CrestronHttpTransport");
        }
    }
}
