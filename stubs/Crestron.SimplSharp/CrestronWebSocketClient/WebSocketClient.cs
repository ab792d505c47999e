// Stand-in for the Crestron SDK, used only to build and run the library off the control processor.
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using static Crestron.SimplSharp.CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES;
using static Crestron.SimplSharp.CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES;

namespace Crestron.SimplSharp.CrestronWebSocketClient {
    // One connection per instance, built on ClientWebSocket. Calls answer at once and report
    // through the callbacks on a pool thread; no callback runs after Dispose.
    public sealed class WebSocketClient : IDisposable {
        public enum WEBSOCKET_RESULT_CODES { WEBSOCKET_CLIENT_SUCCESS, WEBSOCKET_CLIENT_PENDING, WEBSOCKET_CLIENT_ERROR, WEBSOCKET_CLIENT_NOT_CONNECTED, WEBSOCKET_CLIENT_BUSY }
        public enum WEBSOCKET_PACKET_TYPES {
            LWS_WS_OPCODE_07__CONTINUATION = 0, LWS_WS_OPCODE_07__TEXT_FRAME = 1, LWS_WS_OPCODE_07__BINARY_FRAME = 2,
            LWS_WS_OPCODE_07__CLOSE = 8, LWS_WS_OPCODE_07__PING = 9, LWS_WS_OPCODE_07__PONG = 10
        }
        public delegate int ConnectionHandler(WEBSOCKET_RESULT_CODES error);
        public delegate int ReceiveHandler(byte[] data, uint length, WEBSOCKET_PACKET_TYPES opcode, WEBSOCKET_RESULT_CODES error);
        public delegate int SendHandler(WEBSOCKET_RESULT_CODES error);

        private readonly object _gate = new object();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private ClientWebSocket _socket;
        private Task _sendTail = Task.FromResult(0);
        private bool _receiving, _midMessage, _disposed;

        public string URL { get; set; }
        public bool SSL { get; set; } // the scheme of URL, ws or wss, decides
        public bool VerifyServerCertificate { get; set; } = true;
        public bool KeepAlive { get; set; } = true;
        public ConnectionHandler ConnectionCallBack { get; set; }
        public ReceiveHandler ReceiveCallBack { get; set; }
        public SendHandler SendCallBack { get; set; }
        public bool Connected { get { lock (_gate) return _socket != null && _socket.State == WebSocketState.Open; } }
        private bool Live { get { lock (_gate) return !_disposed; } }

        public WEBSOCKET_RESULT_CODES ConnectAsync() {
            if (!Uri.TryCreate(URL, UriKind.Absolute, out Uri uri)) return WEBSOCKET_CLIENT_ERROR;
            var socket = new ClientWebSocket();
            socket.Options.KeepAliveInterval = KeepAlive ? TimeSpan.FromSeconds(30) : TimeSpan.Zero;
            // netstandard2.0 does not declare the certificate callback; the runtimes that have it take it by name.
            var certificateCheck = socket.Options.GetType().GetProperty("RemoteCertificateValidationCallback");
            // Where the socket options have no such property, setting VerifyServerCertificate to
            // false changes nothing in this stub and the server certificate is still checked,
            // unlike Crestron's client, which then accepts the connection without checking it.
            if (!VerifyServerCertificate && certificateCheck != null)
                certificateCheck.SetValue(socket.Options, (System.Net.Security.RemoteCertificateValidationCallback)((sender, certificate, chain, errors) => true));
            lock (_gate) {
                if (_disposed || _socket != null) { socket.Dispose(); return _disposed ? WEBSOCKET_CLIENT_ERROR : WEBSOCKET_CLIENT_BUSY; }
                _socket = socket;
                _midMessage = false;
            }
            Task.Run(async () => {
                var result = WEBSOCKET_CLIENT_SUCCESS;
                try {
                    await socket.ConnectAsync(uri, _stop.Token).ConfigureAwait(false);
                } catch (Exception) {
                    result = WEBSOCKET_CLIENT_ERROR; // the failed socket is dropped so ConnectAsync can try again
                    lock (_gate) if (_socket == socket) _socket = null;
                    socket.Dispose();
                }
                if (Live) ConnectionCallBack?.Invoke(result);
            });
            return WEBSOCKET_CLIENT_PENDING;
        }

        // The first fragment of a message comes as TEXT_FRAME or BINARY_FRAME, later ones as CONTINUATION.
        public WEBSOCKET_RESULT_CODES ReceiveAsync() {
            ClientWebSocket socket;
            lock (_gate) {
                socket = _socket;
                if (socket == null || socket.State != WebSocketState.Open) return WEBSOCKET_CLIENT_NOT_CONNECTED;
                if (_receiving) return WEBSOCKET_CLIENT_BUSY;
                _receiving = true;
            }
            Task.Run(async () => {
                var buffer = new byte[16384];
                WebSocketReceiveResult got = null;
                try { got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token).ConfigureAwait(false); } catch (Exception) { }
                var opcode = LWS_WS_OPCODE_07__CLOSE;
                lock (_gate) {
                    _receiving = false;
                    if (got != null && got.MessageType != WebSocketMessageType.Close) {
                        opcode = _midMessage ? LWS_WS_OPCODE_07__CONTINUATION : got.MessageType == WebSocketMessageType.Text ? LWS_WS_OPCODE_07__TEXT_FRAME : LWS_WS_OPCODE_07__BINARY_FRAME;
                        _midMessage = !got.EndOfMessage;
                    }
                }
                if (Live) ReceiveCallBack?.Invoke(buffer, got == null ? 0 : (uint)got.Count, opcode, got == null ? WEBSOCKET_CLIENT_ERROR : WEBSOCKET_CLIENT_SUCCESS);
            });
            return WEBSOCKET_CLIENT_PENDING;
        }

        // Each call queues one whole message; sends keep their order.
        public WEBSOCKET_RESULT_CODES SendAsync(byte[] data, uint length, WEBSOCKET_PACKET_TYPES type) {
            if ((data == null ? 0 : data.Length) < length || type == LWS_WS_OPCODE_07__CONTINUATION) return WEBSOCKET_CLIENT_ERROR;
            var copy = new byte[length];
            if (length > 0) Buffer.BlockCopy(data, 0, copy, 0, (int)length);
            lock (_gate) {
                ClientWebSocket socket = _socket;
                if (socket == null || socket.State != WebSocketState.Open) return WEBSOCKET_CLIENT_NOT_CONNECTED;
                _sendTail = _sendTail.ContinueWith(previous => Send(socket, copy, type), TaskScheduler.Default).Unwrap();
            }
            return WEBSOCKET_CLIENT_PENDING;
        }

        // Answers or starts the close handshake for up to 2 s, then drops the connection.
        public void Dispose() {
            ClientWebSocket socket;
            lock (_gate) { if (_disposed) return; _disposed = true; socket = _socket; _socket = null; }
            if (socket != null && (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived))
                try { socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(2000); } catch (Exception) { }
            _stop.Cancel();
            socket?.Dispose();
        }

        private async Task Send(ClientWebSocket socket, byte[] data, WEBSOCKET_PACKET_TYPES type) {
            // A PING or PONG type sends nothing in this stub but still reports success to
            // SendCallBack, unlike Crestron's client, which puts that frame on the wire.
            var result = WEBSOCKET_CLIENT_SUCCESS;
            try {
                // ClientWebSocket answers pings itself and cannot send pings or pongs by hand.
                if (type == LWS_WS_OPCODE_07__CLOSE) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, _stop.Token).ConfigureAwait(false);
                else if (type != LWS_WS_OPCODE_07__PING && type != LWS_WS_OPCODE_07__PONG)
                    await socket.SendAsync(new ArraySegment<byte>(data), type == LWS_WS_OPCODE_07__TEXT_FRAME ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, _stop.Token).ConfigureAwait(false);
            } catch (Exception) {
                result = WEBSOCKET_CLIENT_ERROR;
            }
            if (Live) SendCallBack?.Invoke(result);
        }
    }
}
