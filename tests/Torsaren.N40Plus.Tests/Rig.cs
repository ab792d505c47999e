/*
 * Provides the shared harness for the bridge and session tests. Rig starts a DeviceServer on a
 * port the OS picks and routes every bridge callback into a text log or a result list. Unless told
 * otherwise, it attaches, configures and connects the bridge, then waits for the expected
 * connection phase. Tests read those records through Has, Last, Op and Data, and the waiting ones
 * poll through Until, which fails the test after 15 seconds. FakeTransport serves DeviceSession
 * tests instead: it answers each request on a pool thread from a replaceable Reply function,
 * records paths, and holds replies while Gate is reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using N40PlusDevice;
using Torsaren.N40Plus.Core;
using Torsaren.N40Plus.Runtime;
using Xunit;

namespace Torsaren.N40Plus.Tests
{
    /// <summary>A device stand-in on a free port and a bridge wired to it, recording every callback it receives.</summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// Shared by all rigs; Interlocked.Increment gives each rig a distinct Key (test1, test2,
        /// ...) even when tests construct rigs in parallel.
        /// </summary>
        private static int _keys;
        public readonly DeviceServer Device;
        public readonly TorsarenN40PlusBridge Bridge = new TorsarenN40PlusBridge();
        public readonly string Key = "test" + Interlocked.Increment(ref _keys);
        /// <summary>
        /// Lines of the form name followed by space-separated values, e.g. a connection line;
        /// callbacks arrive on other threads, so every access takes this list's lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Holds both data and operation callbacks; data entries are marked by Message "data",
        /// which is how Op and Data tell them apart.
        /// </summary>
        private readonly List<Result> _results = new List<Result>();

        public sealed class Result { public DeviceOperation Op; public bool Success; public CanonicalError Error; public string Message; public string Data; }

        public Rig(bool connect = true, string password = "secret", string mode = null)
        {
            // Port 0 makes the OS choose a free port, read back through Endpoint; the device
            // accepts only this user and password, so a different constructor password must end in
            // AuthFailed.
            Device = DeviceServer.Start(0, "admin", "secret");
            // Callback codes arrive as integers; casting them back to enums makes the logged lines
            // show enum names, which Has and Last match against.
            Bridge.ConnectionCallback = (c, a, adapter, e, m) => Log("connection", (ConnectionPhase)c, a, adapter, (CanonicalError)e, m);
            Bridge.DeviceCallback = (model, host, fw, hw, serial, md, rev) => Log("device", model, host, fw, (WorkMode)md);
            Bridge.TallyCallback = (p, v) => Log("tally", p, v);
            Bridge.DecoderCallback = (id, name, url, online, type, res, fr, codec, br, sampling, channels, status, warning) => Log("decoder", name, url, online);
            Bridge.OutputCallback = (i, id, type, connected, configured, actual) => Log("output", i, id, configured);
            Bridge.PresetCallback = (i, id, name, current) => Log("preset", i, id, name, current);
            Bridge.PresetPendingCallback = (id, active) => Log("pending", id, active);
            Bridge.PresetPageCallback = (page, pages, count, id, valid, name) => Log("page", page, pages, count, id, valid, name);
            Bridge.DataCallback = (op, json) => { lock (_results) _results.Add(new Result { Op = (DeviceOperation)op, Success = true, Data = json.ToString(), Message = "data" }); };
            Bridge.OperationCallback = (op, ok, e, m) => { lock (_results) _results.Add(new Result { Op = (DeviceOperation)op, Success = ok == 1, Error = (CanonicalError)e, Message = m.ToString() }); };
            if (!connect) return;
            Bridge.Attach(Key);
            Bridge.Configure(Endpoint, "admin", password, "en", 0, 0, "");
            Bridge.Connect();
            // The prefix also pins the next logged value to 1, so a line with Online but a
            // different second value keeps the wait going.
            Until(() => Has(password == "secret" ? "connection Online 1" : "connection AuthFailed"));
            // A mode switch, when asked for, must report success, so a failed switch fails the
            // constructor before the test body runs.
            if (mode != null) { Bridge.SetMode(mode); Assert.True(Op(DeviceOperation.SetWorkMode).Success); }
        }

        public string Endpoint { get { return "127.0.0.1:" + Device.Port; } }

        private void Log(string name, params object[] values)
        {
            // Each value is written with ToString, so enums appear by name and booleans as True or
            // False in the matched text.
            lock (_lines) _lines.Add(name + " " + string.Join(" ", values.Select(v => v.ToString())));
        }

        public bool Has(string prefix) { lock (_lines) return _lines.Any(l => l.StartsWith(prefix, StringComparison.Ordinal)); }
        /// <summary>
        /// Appending a space makes the name match whole, so the newest line for exactly that
        /// callback is returned, or an empty string if none arrived.
        /// </summary>
        public string Last(string name) { lock (_lines) return _lines.LastOrDefault(l => l.StartsWith(name + " ", StringComparison.Ordinal)) ?? ""; }
        public void Clear() { lock (_lines) _lines.Clear(); lock (_results) _results.Clear(); }

        /// <summary>Takes the first OperationCallback for op, waiting for it.</summary>
        public Result Op(DeviceOperation op)
        {
            Result found = null;
            // The match is removed, so repeated calls for the same operation take successive
            // callbacks in arrival order rather than the same one twice.
            Until(() => { lock (_results) { found = _results.FirstOrDefault(r => r.Op == op && r.Message != "data"); if (found != null) _results.Remove(found); } return found != null; });
            return found;
        }

        /// <summary>Takes the first DataCallback for op, waiting for it.</summary>
        public string Data(DeviceOperation op)
        {
            Result found = null;
            Until(() => { lock (_results) { found = _results.FirstOrDefault(r => r.Op == op && r.Message == "data"); if (found != null) _results.Remove(found); } return found != null; });
            return found.Data;
        }

        /// <summary>
        /// The condition is checked before any sleep, so an already-true condition returns at once;
        /// otherwise it is polled every 20 ms until the 15 second deadline fails the assertion.
        /// </summary>
        public static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The bridge is disposed before the device, so the bridge is shut down while its
            // server is still listening.
            Bridge.Dispose();
            Device.Dispose();
        }
    }

    /// <summary>A transport that answers from a function on another thread, in order, and can hold replies back.</summary>
    public sealed class FakeTransport : ITransport
    {
        public readonly List<string> Paths = new List<string>();
        /// <summary>
        /// Starts set; Reset makes every pending reply thread block at Wait until the test calls
        /// Set again.
        /// </summary>
        public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(true);
        /// <summary>
        /// Counted as soon as Send is called, before the reply thread runs, so a test can see a
        /// request was dispatched even while Gate holds its reply.
        /// </summary>
        public int Sent;
        public Func<ApiRequest, string> Reply = r => r.Path.StartsWith("/api/users/login.json") ? "{\"result\":\"ok\",\"data\":{\"token\":\"t1\"}}" : "{\"result\":\"ok\",\"data\":{}}";

        public static DeviceSession Connect(FakeTransport transport, string mode)
        {
            Func<ApiRequest, string> reply = transport.Reply;
            // Wraps the previous Reply so mode reads report the given mode while every other path
            // still falls through to the earlier function.
            transport.Reply = r => r.Path.StartsWith("/api/mode/get.json") ? "{\"result\":\"ok\",\"data\":{\"mode\":\"" + mode + "\"}}" : reply(r);
            var session = new DeviceSession("fake", () => transport, new SystemClock());
            session.Configure("device", "admin", "pw", false, false);
            session.Connect();
            Rig.Until(() => session.State.Connection == ConnectionPhase.Online);
            // Requests made while connecting are cleared, so tests assert only on paths of their
            // own operations.
            lock (transport.Paths) transport.Paths.Clear();
            return session;
        }

        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned) { }
        public void Send(ApiRequest request, TransportCallback callback)
        {
            Interlocked.Increment(ref Sent);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Gate.Wait();
                // The query string is cut off so assertions compare bare paths; paths are recorded
                // after Gate opens, in the order replies are released.
                lock (Paths) Paths.Add(request.Path.Split('?')[0]);
                callback(new TransportResponse { StatusCode = 200, Body = Reply(request) });
            });
        }
        public void Abort() { }
        public void Dispose() { }
    }
}
