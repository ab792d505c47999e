// Stand-in for the N40 Plus NDI encoder/decoder (hardware this machine lacks); not the device itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace N40PlusDevice {
    /// <summary>
    /// Local HTTP server for the N40 Plus web API on 127.0.0.1. Reads are GETs with query
    /// arguments, writes are POSTs with a JSON body. Replies are HTTP 200 with
    /// {"result":"ok","data":...} or {"result":code,"msg":text}; unknown paths get 404.
    /// </summary>
    public sealed class DeviceServer : IDisposable {
        private const string LoginPath = "/api/users/login.json", SocketPath = "/api_event/codec/websocket/ws", D = "/api/decoderMode/";
        private static readonly HashSet<string> NumericFields = new HashSet<string> { "quality", "ttl", "id", "position", "audio_gain", "smooth", "speed", "pgm", "pvw", "volume", "channels" };

        private readonly object _sync = new object();
        private readonly Dictionary<string, Func<JsonObject, JsonNode>> _reads = new Dictionary<string, Func<JsonObject, JsonNode>>();
        private readonly Dictionary<string, Func<JsonObject, JsonNode>> _writes = new Dictionary<string, Func<JsonObject, JsonNode>>();
        private readonly Random _random = new Random();
        private readonly string _user, _password;
        private DeviceState _state = new DeviceState();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private WebApplication _app;
        private int _disposed;

        public int Port { get; private set; }

        private DeviceServer(string user, string password) {
            _user = user ?? "";
            _password = password ?? "";
            _reads[LoginPath] = Login;
            _reads["/api/mode/get.json"] = a => _state.Section("mode");
            _reads["/api/mode/switch.json"] = a => _state.SwitchMode(a);
            _reads["/api/device/get.json"] = a => _state.Section("device");
            _reads["/api/device/modify.json"] = a => _state.ModifyDevice(a);
            _reads["/api/device/status.json"] = a => _state.EncoderStatus();
            _reads["/api/device/get_discovery_server.json"] = a => _state.Section("discovery");
            _writes["/api/device/set_discovery_server.json"] = a => _state.Store("discovery", a, "enable", "servers");
            _reads["/api/firmware/get.json"] = a => _state.Section("firmware");
            _reads["/api/network/get.json"] = a => _state.Section("network");
            _reads["/api/audio/get.json"] = a => _state.Section("audio");
            _writes["/api/audio/modify.json"] = a => _state.Merge("audio", a);
            _reads["/api/tally/get.json"] = a => _state.Section("tally");
            _writes["/api/tally/set.json"] = a => _state.Merge("tally", a);
            _reads["/api/ptz/get.json"] = a => _state.Section("ptz");
            _reads["/api/sys/reboot.json"] = a => new JsonObject();
            _reads["/api/sys/reset.json"] = a => { _state = new DeviceState(); return new JsonObject(); };
            _reads[D + "preset/get.json"] = a => _state.Presets();
            _reads[D + "preset/add.json"] = a => _state.AddPreset(a);
            _reads[D + "preset/remove.json"] = a => _state.RemovePreset(a);
            _writes[D + "blank/modify.json"] = a => _state.SetBlank(a);
            _reads[D + "current/add.json"] = a => _state.Recall(a);
            _reads[D + "current/get.json"] = a => _state.Section("current");
            _reads[D + "current/addSpec.json"] = a => _state.SelectSpec(a);
            _reads[D + "scan/scan.json"] = a => _state.Section("scan");
            _reads[D + "scan/getManualIps.json"] = a => _state.Section("manual");
            _writes[D + "scan/addManualIp.json"] = a => _state.Store("manual", a, "ip", "group_name");
            _reads[D + "output/get.json"] = a => _state.Section("output");
            _writes[D + "output/modify.json"] = a => _state.Merge("output", a);
            _reads[D + "output/setAudioGain.json"] = a => _state.SetNumber("output", a, "audio_gain");
            _reads[D + "switch/modifySettings.json"] = a => _state.SetNumber("switch", a, "smooth");
            _reads[D + "ptz/ptzControl.json"] = a => _state.PtzControl(a);
        }

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port, see Port). An empty user turns auth off.</summary>
        public static DeviceServer Start(int port, string user, string password) {
            DeviceServer server = new DeviceServer(user, password);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));
            // No console lifetime: Ctrl+C and SIGTERM belong to whoever hosts the server.
            builder.Services.AddSingleton<IHostLifetime, QuietLifetime>();
            // Kestrel listens only on the loopback address, so only clients on this machine can
            // reach this server. The hardware device answers on its own network address.
            builder.WebHost.UseKestrel(o => o.Listen(IPAddress.Loopback, port));
            WebApplication app = builder.Build();
            app.UseWebSockets();
            app.Run(server.Handle);
            app.StartAsync().GetAwaiter().GetResult();
            server.Port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First()).Port;
            server._app = app;
            return server;
        }

        public void Dispose() {
            if (Interlocked.Exchange(ref _disposed, 1) != 0 || _app == null) return;
            _app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_app).Dispose();
        }

        private async Task Handle(HttpContext context) {
            string path = context.Request.Path.Value ?? "";
            if (path == SocketPath) { await Socket(context); return; }
            Func<JsonObject, JsonNode> handler;
            bool write = _writes.TryGetValue(path, out handler);
            if (!write && !_reads.TryGetValue(path, out handler)) { context.Response.StatusCode = 404; return; }
            if (write && !HttpMethods.IsPost(context.Request.Method)) { context.Response.StatusCode = 405; return; }
            JsonObject reply;
            bool authorized;
            lock (_sync) authorized = path == LoginPath || Authorized(context.Request);
            try {
                if (!authorized) throw new DeviceError("auth-failed", "Invalid token");
                JsonObject args = write ? await Body(context.Request) : Query(context.Request);
                // The data is copied under the lock, so the reply shares no nodes with the state.
                lock (_sync) reply = new JsonObject { ["result"] = "ok", ["data"] = handler(args)?.DeepClone() };
            } catch (DeviceError e) {
                reply = new JsonObject { ["result"] = e.Code, ["msg"] = e.Message };
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(reply.ToJsonString());
        }

        private JsonNode Login(JsonObject a) {
            if (_user.Length > 0 && ((string)a["user"] != _user || (string)a["password"] != _password)) throw new DeviceError("auth-failed", "Wrong user name or password");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _tokens.Add(token);
            return new JsonObject { ["token"] = token };
        }

        /// <summary>Checks "Cookie: user=&lt;escaped user&gt;; token=&lt;token&gt;" against the tokens issued, so several controllers can be logged in at once.</summary>
        private bool Authorized(HttpRequest request) {
            if (_user.Length == 0) return true;
            string user = null, token = null;
            foreach (string part in string.Join(";", request.Headers.Cookie.ToArray()).Split(';')) {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string key = part.Substring(0, eq).Trim(), value = part.Substring(eq + 1).Trim();
                if (key == "user") user = Uri.UnescapeDataString(value);
                else if (key == "token") token = value;
            }
            return token != null && user == _user && _tokens.Contains(token);
        }

        /// <summary>Query arguments as JSON: the numeric fields become numbers, the rest stay text.</summary>
        private static JsonObject Query(HttpRequest request) {
            JsonObject args = new JsonObject();
            foreach (var item in request.Query) {
                string text = item.Value.ToString();
                long whole; double real;
                if (!NumericFields.Contains(item.Key)) args[item.Key] = text;
                else if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) args[item.Key] = whole;
                else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real) && double.IsFinite(real)) args[item.Key] = real;
                else throw new DeviceError(item.Key + " must be a number");
            }
            return args;
        }

        private static async Task<JsonObject> Body(HttpRequest request) {
            JsonNode body = null;
            try { body = await JsonNode.ParseAsync(request.Body); } catch (JsonException) { }
            if (body is JsonObject obj) return obj;
            throw new DeviceError("Body must be a JSON object");
        }

        /// <summary>Codec feed: one telemetry message a second; what the client sends is read and ignored.</summary>
        private async Task Socket(HttpContext context) {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            CancellationToken stopping = context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
            using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
            using (CancellationTokenSource done = CancellationTokenSource.CreateLinkedTokenSource(stopping, context.RequestAborted)) {
                Task reader = Drain(socket, done);
                try {
                    while (socket.State == WebSocketState.Open) {
                        string message;
                        lock (_sync) message = _state.Telemetry(_random).ToJsonString();
                        await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
                        await Task.Delay(1000, done.Token);
                    }
                } catch (OperationCanceledException) {
                } catch (WebSocketException) {
                }
                // Close politely, give the client a second to answer, then drop the connection.
                try {
                    using (CancellationTokenSource close = new CancellationTokenSource(1000))
                        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", close.Token);
                } catch (Exception) {
                }
                if (await Task.WhenAny(reader, Task.Delay(1000)) != reader) socket.Abort();
                await reader;
            }
        }

        private static async Task Drain(WebSocket socket, CancellationTokenSource done) {
            byte[] buffer = new byte[4096];
            try {
                while ((await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
            } catch (Exception) {
            }
            done.Cancel();
        }
    }

    internal sealed class QuietLifetime : IHostLifetime {
        public Task WaitForStartAsync(CancellationToken cancellationToken) { return Task.CompletedTask; }
        public Task StopAsync(CancellationToken cancellationToken) { return Task.CompletedTask; }
    }
}
