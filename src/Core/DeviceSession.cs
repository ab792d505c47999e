/*
 * Keeps one device connection per key and runs all of its device traffic through one worker that
 * drains a High queue before a Normal one. Connect swaps in a new transport and queues Open, which
 * logs in, runs the reads and marks the session Online. Every device call goes through Request: it
 * builds the call under _sync, sends it outside the lock, then parses the reply and applies it to
 * _working. Changed then bumps the revision and takes a snapshot, and Publish delivers that
 * snapshot outside _sync. The _generation counter is captured by every queued job, so work left
 * over from an earlier Connect or Disconnect drops its results as Offline.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Torsaren.N40Plus.Core {
    /// <summary>
    /// One device connection, shared by every bridge attached to its key. Requests run one at a
    /// time on a queue, High before Normal; each successful reply is applied to the state, and
    /// StateChanged then carries a snapshot with the next Revision.
    /// </summary>
    public sealed class DeviceSession {
        /// <summary>
        /// RealtimeFresh is true while the last feed message is at most this old. For example, a
        /// message at 10000 ms is still fresh at 15000 and is stale at 15001.
        /// </summary>
        private const long RealtimeWindowMilliseconds = 5000;
        /// <summary>
        /// The worker runs one job at a time, so a device that stays silent holds every later
        /// queued job for up to this long per request.
        /// </summary>
        private const int ReplyWaitMilliseconds = 30000;
        private static readonly DeviceOperation[] CoreReads = { DeviceOperation.GetDeviceInfo, DeviceOperation.GetFirmware, DeviceOperation.GetWorkMode };
        private static readonly DeviceOperation[] CommonReads = { DeviceOperation.GetTally, DeviceOperation.GetOutputs };
        private static readonly DeviceOperation[] EncodeReads = { DeviceOperation.GetEncoderStatus, DeviceOperation.GetInputAudio };
        private static readonly DeviceOperation[] DecodeReads = { DeviceOperation.GetPresets, DeviceOperation.GetDecoderStatus };
        /// <summary>
        /// _sync guards the queues, the working state, the generation, the transport and the flags.
        /// _publish only orders deliveries, so handlers never run while _sync is held.
        /// </summary>
        private readonly object _sync = new object();
        private readonly object _publish = new object();
        private readonly TransportFactory _factory;
        private readonly IClock _clock;
        private readonly N40PlusAdapter _adapter = new N40PlusAdapter();
        private readonly Queue<Action> _high = new Queue<Action>(), _normal = new Queue<Action>();
        /// <summary>
        /// _working is the only state that is ever edited. Readers get _state, an unchanging
        /// snapshot that Changed replaces.
        /// </summary>
        private readonly CanonicalState _working = new CanonicalState();
        private CanonicalState _state;
        private ITransport _transport;
        private AuthContext _auth = new AuthContext();
        private string _endpoint, _username = "", _password = "";
        private bool _useHttps, _allowSelfSigned, _configured, _running, _refreshQueued, _realtimeEnabled;
        /// <summary>
        /// Connect and Disconnect both increment this counter. Jobs compare the value they captured
        /// against it, and a mismatch makes them return Offline without touching state.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Clock time of the last accepted feed message; 0 means there is none, so RealtimeFresh is
        /// false.
        /// </summary>
        private long _lastRealtime;
        private Timer _poll;

        public DeviceSession(string key, TransportFactory factory, IClock clock) {
            Key = key; _factory = factory; _clock = clock; RealtimeStatus = "";
            // Takes a first snapshot so State has a value before any change happens.
            _working.Adapter = AdapterFamily.N40Plus; _state = _working.Snapshot();
        }

        public event Action<CanonicalState> StateChanged;
        public string Key { get; private set; }
        /// <summary>How many bridges are attached; kept by SessionRegistry.</summary>
        internal int Attached { get; set; }
        public CanonicalState State { get { lock (_sync) return _state; } }
        /// <summary>True when the session connects with no user name, and so never logs in.</summary>
        public bool AuthenticationDisabled { get; private set; }
        public bool RealtimeFresh { get { lock (_sync) return _lastRealtime > 0 && _clock.Milliseconds - _lastRealtime <= RealtimeWindowMilliseconds; } }
        public string RealtimeStatus { get; private set; }

        /// <summary>A key holds one endpoint and user name; another one throws "SessionConflict".</summary>
        public void Configure(string endpoint, string username, string password, bool useHttps, bool allowSelfSigned) {
            lock (_sync) {
                // Only the endpoint and the user name are compared, with a null user name counted
                // as "". Reconfiguring with the same pair but a new password or HTTPS setting is
                // accepted and replaces them.
                if (_configured && (_endpoint != endpoint || _username != (username ?? ""))) throw new InvalidOperationException("SessionConflict");
                _endpoint = endpoint; _username = username ?? ""; _password = password ?? ""; _useHttps = useHttps; _allowSelfSigned = allowSelfSigned; _configured = true;
            }
        }

        /// <summary>Logs in (unless no user name is set), reads the device and the sections of its mode, then goes Online.</summary>
        public void Connect() {
            int generation; ITransport old;
            lock (_sync) {
                if (!_configured) throw new InvalidOperationException("Configure the session before connecting.");
                // The old transport is captured here so that it can be disposed after the lock is
                // released.
                generation = ++_generation; old = _transport;
                _transport = _factory(); _transport.Configure(_endpoint, _useHttps, _allowSelfSigned);
                // A fresh AuthContext starts the new connection without the previous connection's
                // token. Freshness is reset so the old feed does not count.
                _auth = new AuthContext(); _lastRealtime = 0; AuthenticationDisabled = _username.Length == 0;
                _working.Connection = ConnectionPhase.Connecting; _working.Authenticated = false; _working.Error = CanonicalError.None; _working.ErrorMessage = "";
                Changed();
            }
            // Jobs of the old generation that still hold this transport get Offline from the
            // generation check in Request.
            if (old != null) old.Dispose();
            Publish();
            // High priority puts the login and reads ahead of any Normal work already waiting.
            Enqueue(QueuePriority.High, delegate { Open(generation); });
        }

        private void Open(int generation) {
            if (!AuthenticationDisabled) {
                AdapterResult login = Request(generation, DeviceOperation.Authenticate, JsonValue.Object().Set("username", JsonValue.From(_username)).Set("password", JsonValue.From(_password)));
                if (!login.Success) { Fail(generation, login); return; }
                lock (_sync) _working.Authenticated = true;
            }
            if (!Reads(generation)) return;
            bool realtime;
            lock (_sync) {
                // Disconnect or another Connect may have run during the reads; in that case this
                // stale run must not mark the session Online.
                if (generation != _generation) return;
                _working.Connection = ConnectionPhase.Online; realtime = _realtimeEnabled;
                Changed();
            }
            Publish();
            // Starts a feed that was enabled before the session came Online; SetRealtimeEnabled
            // covers the case where it is enabled afterwards.
            if (realtime) StartRealtime(generation);
        }

        /// <summary>Device info, firmware and mode, whose failure fails the session, then the reads that fit the mode.</summary>
        private bool Reads(int generation) {
            // The core reads stop at the first failure, and Fail records that failure.
            foreach (DeviceOperation op in CoreReads) { AdapterResult r = Request(generation, op, null); if (!r.Success) { Fail(generation, r); return false; } }
            // The mode is read only now, after GetWorkMode has applied it to _working.
            WorkMode mode; lock (_sync) mode = _working.Mode;
            // The results of these reads are ignored, and a failed read leaves its part of the
            // state as it was. With an Unknown mode, only the common reads run.
            foreach (DeviceOperation op in CommonReads) Request(generation, op, null);
            foreach (DeviceOperation op in mode == WorkMode.Encode ? EncodeReads : mode == WorkMode.Decode ? DecodeReads : new DeviceOperation[0]) Request(generation, op, null);
            return true;
        }

        private void Fail(int generation, AdapterResult result) {
            lock (_sync) {
                // An Offline result comes from a generation change or a lost device. Either way it
                // leaves the phase and error as they are.
                if (generation != _generation || result.Error == CanonicalError.Offline) return;
                _working.Connection = result.Error == CanonicalError.AuthenticationFailed ? ConnectionPhase.AuthFailed : ConnectionPhase.Failed;
                _working.Authenticated = false; _working.Error = result.Error; _working.ErrorMessage = result.Message;
                Changed();
            }
            Publish();
        }

        /// <summary>Stops requests, polling and the realtime feed.</summary>
        public void Disconnect() {
            ITransport transport;
            lock (_sync) {
                // Bumping the generation does not empty the queues; waiting jobs still run but
                // return Offline at once.
                _generation++; transport = _transport;
                if (_poll != null) { _poll.Dispose(); _poll = null; }
                _realtimeEnabled = false; _lastRealtime = 0;
                _working.Connection = ConnectionPhase.Disconnected; _working.Authenticated = false; _working.Error = CanonicalError.None; _working.ErrorMessage = "";
                Changed();
            }
            if (transport != null) transport.Abort();
            Publish();
        }

        /// <summary>Repeats the connect reads while Online; a refresh already waiting is not queued twice.</summary>
        public void Refresh() {
            int generation;
            // Refresh only works while Online. The flag lets one refresh wait in the queue at a
            // time.
            lock (_sync) { if (_working.Connection != ConnectionPhase.Online || _refreshQueued) return; _refreshQueued = true; generation = _generation; }
            // The flag is cleared before the reads start, so a timer tick during a slow refresh
            // can queue the next one.
            Enqueue(QueuePriority.Normal, delegate { lock (_sync) _refreshQueued = false; Reads(generation); });
        }

        /// <summary>Refreshes every given number of seconds; 0 stops.</summary>
        public void SetPollingInterval(int seconds) {
            lock (_sync) {
                if (_poll != null) { _poll.Dispose(); _poll = null; }
                // The timer fires on a pool thread and calls Refresh, whose flag stops slow reads
                // from piling up. Even 65535 seconds from the bridge gives 65,535,000 ms, which
                // fits in an int.
                if (seconds > 0) _poll = new Timer(delegate { Refresh(); }, null, seconds * 1000, seconds * 1000);
            }
        }

        /// <summary>Reads once every read operation the current mode allows, so each raw "n40_" section is current.</summary>
        public void RefreshQsys() {
            int generation;
            lock (_sync) { if (_working.Connection != ConnectionPhase.Online) return; generation = _generation; }
            Enqueue(QueuePriority.Normal, delegate {
                // Every operation whose name starts with "Get" is requested. Operations that Build
                // rejects come back as Unsupported and are not sent, and the results are ignored.
                foreach (DeviceOperation op in Enum.GetValues(typeof(DeviceOperation))) if (op.ToString().StartsWith("Get", StringComparison.Ordinal)) Request(generation, op, null);
            });
        }

        /// <summary>
        /// Runs Preflight, the operation and, where the adapter verifies it, the readback; the
        /// callback gets the result on the queue's thread.
        /// </summary>
        public void Execute(DeviceOperation op, JsonValue args, QueuePriority priority, string policyKey, Action<DeviceOperation, AdapterResult> callback) {
            int generation; bool online;
            lock (_sync) { online = _working.Connection == ConnectionPhase.Online; generation = _generation; }
            // On this offline path the callback runs at once on the caller's thread, not on the
            // queue.
            if (!online) { if (callback != null) callback(op, new AdapterResult { Error = CanonicalError.Offline, Message = "Connect the device first." }); return; }
            Enqueue(priority, delegate { AdapterResult result = Run(generation, op, args ?? JsonValue.Object()); if (callback != null) callback(op, result); });
        }

        private AdapterResult Run(int generation, DeviceOperation op, JsonValue args) {
            // A failed preflight ends the run with its own result. A readback that fails, or that
            // Verify rejects, replaces the operation's success.
            DeviceOperation? preflight = N40PlusAdapter.Preflight(op);
            if (preflight.HasValue) { AdapterResult ready = Request(generation, preflight.Value, null); if (!ready.Success) return ready; }
            AdapterResult result = Request(generation, op, args);
            DeviceOperation? check = N40PlusAdapter.Verification(op);
            if (!result.Success || !check.HasValue) return result;
            AdapterResult readback = Request(generation, check.Value, null);
            if (!readback.Success) return readback;
            return N40PlusAdapter.Verify(op, args, readback.Data) ? result : new AdapterResult { Error = CanonicalError.VerificationFailed, Message = "The device did not confirm the change." };
        }

        private AdapterResult Request(int generation, DeviceOperation op, JsonValue args) {
            ITransport transport; ApiRequest request;
            lock (_sync) {
                // This first check skips building and sending for a job whose session has moved
                // on.
                if (generation != _generation) return new AdapterResult { Error = CanonicalError.Offline, Message = "The session was disconnected." };
                // Build sees the current working state through LastState; this is safe because it
                // is done under _sync.
                transport = _transport; _adapter.LastState = _working;
                // Argument and support errors from Build become results, so a bad call fails only
                // its own job.
                try { request = _adapter.Build(op, args, _auth); }
                catch (ArgumentException ex) { return new AdapterResult { Error = CanonicalError.InvalidParameter, Message = ex.Message }; }
                catch (NotSupportedException) { return new AdapterResult { Error = CanonicalError.Unsupported, Message = op + " is not supported by this device." }; }
            }
            // Sending outside the lock keeps State, Disconnect and Enqueue responsive during the
            // wait, which can last up to 30 s.
            TransportResponse response = Send(transport, request);
            AdapterResult result;
            lock (_sync) {
                // A Disconnect or Connect during the wait turns the reply into Offline, so it
                // cannot reach the new state.
                if (generation != _generation) return new AdapterResult { Error = CanonicalError.Offline, Message = "The session was disconnected." };
                result = _adapter.Parse(op, response, _auth);
                // Only successful replies change the state; a failed reply leaves _working and
                // Revision untouched.
                if (result.Success) { _adapter.Apply(op, result, _working); Changed(); }
            }
            if (result.Success) Publish();
            return result;
        }

        private static TransportResponse Send(ITransport transport, ApiRequest request) {
            TransportResponse response = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The reply may arrive on another thread; the event hands it over. An exception from
            // the transport's Send becomes a failed response that carries only the exception's
            // type name.
            try { transport.Send(request, delegate(TransportResponse reply) { response = reply; done.Set(); }); }
            catch (Exception ex) { return new TransportResponse { ErrorMessage = "Send failed: " + ex.GetType().Name }; }
            // After a timeout, a late reply still sets the event, but this call has already
            // returned the timeout response.
            return done.Wait(ReplyWaitMilliseconds) ? response : new TransportResponse { TimedOut = true, ErrorMessage = "No reply before the timeout." };
        }

        /// <summary>Starts or stops the codec feed; a feed enabled before the session is Online starts once it is.</summary>
        public void SetRealtimeEnabled(int enabled) {
            int generation; bool start; IRealtimeTransport transport;
            lock (_sync) {
                // Any nonzero value enables the feed.
                _realtimeEnabled = enabled != 0; generation = _generation; transport = _transport as IRealtimeTransport;
                start = _realtimeEnabled && _working.Connection == ConnectionPhase.Online;
                // Disabling the feed clears freshness at once, without waiting for the window to
                // expire.
                if (!_realtimeEnabled) _lastRealtime = 0;
            }
            if (start) StartRealtime(generation);
            else if (enabled == 0 && transport != null) transport.StopRealtime();
        }

        private void StartRealtime(int generation) {
            IRealtimeTransport transport;
            lock (_sync) transport = _transport as IRealtimeTransport;
            // Both handlers capture the generation, so feed traffic from an earlier connection
            // cannot touch the current state.
            if (transport != null) transport.StartRealtime(delegate(string text) { OnRealtime(generation, text); }, delegate(bool connected, string status) {
                // When the feed drops, freshness is cleared but the status text is kept.
                lock (_sync) { if (generation != _generation) return; RealtimeStatus = status ?? ""; if (!connected) _lastRealtime = 0; }
            });
        }

        private void OnRealtime(int generation, string text) {
            long now = _clock.Milliseconds; JsonValue normalized;
            // Normalizing runs outside the lock, and text that does not normalize is dropped
            // without any change.
            if (!RealtimeCodecProjection.TryNormalize(text, now, out normalized)) return;
            lock (_sync) {
                if (generation != _generation || !_realtimeEnabled) return;
                // The section is replaced as a whole, which is what lets Snapshot share section
                // values between snapshots.
                _working.Qsys.Set("codecRuntime", normalized); _lastRealtime = now;
                Changed();
            }
            Publish();
        }

        private void Enqueue(QueuePriority priority, Action job) {
            bool start;
            // _running keeps a single drain worker. A job that is queued while the worker runs is
            // picked up by its loop.
            lock (_sync) { (priority == QueuePriority.High ? _high : _normal).Enqueue(job); start = !_running; _running = true; }
            if (start) ThreadPool.QueueUserWorkItem(delegate { Drain(); });
        }

        private void Drain() {
            while (true) {
                Action job;
                lock (_sync) {
                    // The High queue is checked again before each job, so a High job queued
                    // mid-drain runs next.
                    if (_high.Count > 0) job = _high.Dequeue();
                    else if (_normal.Count > 0) job = _normal.Dequeue();
                    else { _running = false; return; }
                }
                // A failing callback must not stop the queue for the jobs behind it.
                try { job(); } catch (Exception) { }
            }
        }

        /// <summary>Called under _sync after each change to the working state.</summary>
        private void Changed() { _working.Revision++; _state = _working.Snapshot(); }

        /// <summary>Deliveries are serialized and each carries the newest snapshot.</summary>
        private void Publish() {
            lock (_publish) {
                // State is read at delivery time, so when changes come close together a revision
                // may be skipped or the same snapshot delivered twice. Handlers run under _publish
                // on the changing thread, so a slow handler delays other publishers.
                CanonicalState state = State;
                Action<CanonicalState> handler = StateChanged;
                if (handler != null) handler(state);
            }
        }
    }

    /// <summary>The transport factory and clock of the process, and one shared session a key.</summary>
    public static class SessionRegistry {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, DeviceSession> Sessions = new Dictionary<string, DeviceSession>();
        private static TransportFactory _factory;
        private static IClock _clock;

        /// <summary>
        /// Acquire throws until this has run. Later calls affect only sessions created afterwards.
        /// </summary>
        public static void Initialize(TransportFactory factory, IClock clock) { lock (Sync) { _factory = factory; _clock = clock; } }

        /// <summary>The session of this key, created on first use; each call attaches one more bridge.</summary>
        public static DeviceSession Acquire(string key) {
            lock (Sync) {
                if (_factory == null) throw new InvalidOperationException("SessionRegistry is not initialized.");
                DeviceSession session;
                // Keys are compared exactly and are case-sensitive.
                if (!Sessions.TryGetValue(key, out session)) { session = new DeviceSession(key, _factory, _clock); Sessions[key] = session; }
                session.Attached++;
                return session;
            }
        }

        /// <summary>Detaches one bridge; the last one out disconnects the session and frees its key.</summary>
        public static void Release(DeviceSession session) {
            lock (Sync) {
                // Removal happens under the lock, so an Acquire right after it creates a new
                // session instead of reviving this one.
                if (--session.Attached > 0) return;
                Sessions.Remove(session.Key);
            }
            // Disconnect runs outside Sync, so its handlers cannot hold up the registry.
            session.Disconnect();
        }
    }

    /// <summary>The control program's handle on a shared session.</summary>
    public sealed class TorsarenBridge : IDisposable {
        public DeviceSession Session { get; private set; }

        public void Attach(string sessionKey) {
            // The next session is acquired before the current one is released. Reattaching to the
            // same key therefore goes from count 1 to 2 and back to 1, and never disconnects.
            DeviceSession next = SessionRegistry.Acquire(sessionKey ?? "");
            Dispose();
            Session = next;
        }

        /// <summary>Auto and N40Plus select the N40 Plus adapter, the only one this library holds.</summary>
        public void Configure(string endpoint, string username, string password, string language, ushort useHttps, ushort allowSelfSigned, string adapterOverride) {
            if (Session == null) throw new InvalidOperationException("Attach a session first.");
            // An endpoint that is only whitespace is rejected, and a valid endpoint is trimmed
            // before it is stored.
            if (string.IsNullOrEmpty(endpoint) || endpoint.Trim().Length == 0) throw new ArgumentException("Endpoint is required.");
            string adapter = (adapterOverride ?? "").Trim();
            // An empty override counts as Auto. The comparison ignores case, so "n40plus" is
            // accepted.
            if (adapter.Length > 0 && !adapter.Equals("Auto", StringComparison.OrdinalIgnoreCase) && !adapter.Equals("N40Plus", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Unknown adapter: " + adapter);
            Session.Configure(endpoint.Trim(), username, password, useHttps != 0, allowSelfSigned != 0);
        }

        public void Connect() {
            if (Session == null) throw new InvalidOperationException("Attach a session first.");
            Session.Connect();
        }

        public void Disconnect() { if (Session != null) Session.Disconnect(); }
        public void Refresh() { if (Session != null) Session.Refresh(); }
        /// <summary>
        /// The ushort widens to int; 0 stops polling.
        /// </summary>
        public void SetPollingInterval(ushort seconds) { if (Session != null) Session.SetPollingInterval(seconds); }

        /// <summary>
        /// Calling this a second time does nothing, because Session is null after the first call.
        /// </summary>
        public void Dispose() {
            if (Session == null) return;
            SessionRegistry.Release(Session);
            Session = null;
        }
    }
}
