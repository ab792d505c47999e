/*
 * Adapts a device session core to a flat control interface in which every argument and result is a
 * ushort or a string. Commands are validated, turned into JSON argument objects and sent through
 * Execute to the attached session. Their completions come back through OperationCallback and
 * DataCallback. Each StateChanged event from the session runs OnStateChanged, which pushes the
 * cached state out through the callback properties. That includes paged projections for presets,
 * multiview lists, a single-window dock and a recorder dashboard, whose page and selection fields
 * live here and are clamped on every publish. Text getters read the cached Qsys JSON by trying
 * alternate field names in a fixed order.
 */
using System;
using Torsaren.N40Plus.Core;

namespace Torsaren.N40Plus.Runtime
{
    /// <summary>
    /// Business façade over the device session core.
    /// </summary>
    public sealed class TorsarenN40PlusBridge : IDisposable
    {
        /// <summary>
        /// Every command and read goes through this core's Session. When Session is null, commands
        /// report Offline and getters return empty values instead of throwing.
        /// </summary>
        private readonly TorsarenBridge _bridge = new TorsarenBridge();
        /// <summary>
        /// Dock output chosen by SelectDockOutput, always one of "USB", "HDMI" or "DP".
        /// ApplyDockOutput targets it, and PublishDock uses it to decide which resolution rows are
        /// allowed.
        /// </summary>
        private string _dockOutput = "USB";
        /// <summary>
        /// One-based current page for each multiview list: index 0 is Sources, 1 is Preview and 2
        /// is Layouts. Setters accept any page of at least 1, and PublishMultiview later clamps it
        /// to that list's page count.
        /// </summary>
        private readonly ushort[] _listPages = new ushort[] { 1, 1, 1 };
        /// <summary>
        /// Canvas output id and window position sent by CanvasTarget with every Take, layout and
        /// clear command. They change only through SetCanvasTarget.
        /// </summary>
        private string _canvasOutput = "1";
        private ushort _canvasPosition = 1;
        /// <summary>
        /// One-based page of the ten-slot quick preset bank. It is shared by the quick slots and
        /// the dock preset status rows, and PublishPresetNavigation lowers it when the device range
        /// shrinks.
        /// </summary>
        private ushort _presetPage = 1;
        /// <summary>
        /// One-based page of the recorder source list. PublishRecorder clamps it to the page count,
        /// which is at least 1.
        /// </summary>
        private ushort _cubePage = 1;
        /// <summary>
        /// The ten source rows shown on the current recorder page, as last published. A null entry
        /// marks an empty slot. CubeSelectSource reads from here so that a selection matches the
        /// row the panel actually displayed.
        /// </summary>
        private readonly JsonValue[] _cubeRows = new JsonValue[10];
        /// <summary>
        /// Kept apart from _bridge.Session so that Unsubscribe removes the handler from the same
        /// instance it was added to, even if the core's Session has changed since.
        /// </summary>
        private DeviceSession _subscribedSession;
        /// <summary>
        /// Set by a failed Configure so that Connect becomes a silent no-op, because the failure
        /// was already reported. A later successful Configure clears it.
        /// </summary>
        private bool _configurationFailed;
        /// <summary>
        /// Pending-recall state. _presetRequestSequence grows by one on every recall, and only the
        /// completion carrying the newest number clears the pending flag. An older, slower
        /// completion therefore cannot hide a newer request.
        /// </summary>
        private ushort _pendingPresetId;
        private bool _presetPending;
        private int _presetRequestSequence;
        /// <summary>
        /// All callback properties are optional. Each publish path reads the property into a local
        /// and skips the call when it is null.
        /// </summary>
        public TorsarenConnectionCallback ConnectionCallback { get; set; }
        public TorsarenDeviceCallback DeviceCallback { get; set; }
        public TorsarenOperationCallback OperationCallback { get; set; }
        public TorsarenDataCallback DataCallback { get; set; }
        public TorsarenPresetCallback PresetCallback { get; set; }
        public TorsarenOutputCallback OutputCallback { get; set; }
        public TorsarenEncoderCallback EncoderCallback { get; set; }
        public TorsarenDecoderCallback DecoderCallback { get; set; }
        public TorsarenTallyCallback TallyCallback { get; set; }
        public TorsarenRecordCallback RecordCallback { get; set; }
        public TorsarenSystemCallback SystemCallback { get; set; }

        public TorsarenN40PlusBridge()
        {
            // Runs before any member is used, so the runtime is initialised even if Attach is
            // never called.
            TorsarenRuntime.Initialize();
        }

        /// <summary>
        /// Drops any earlier subscription first, so calling Attach again never leaves
        /// OnStateChanged hooked to two sessions. It then subscribes to the core's new session.
        /// </summary>
        public void Attach(string sessionKey)
        {
            Unsubscribe();
            _bridge.Attach(sessionKey);
            _subscribedSession = _bridge.Session;
            _subscribedSession.StateChanged += OnStateChanged;
            // Publishes the current state right away, so every callback receives a full snapshot
            // without waiting for the first change event.
            OnStateChanged(_subscribedSession.State);
        }

        /// <summary>
        /// The core validates the settings. Any exception it throws is reported through
        /// ConnectionCallback as connection 0, authenticated 0 and adapter "Auto", with a canonical
        /// error code.
        /// </summary>
        public void Configure(string endpoint, string username, string password, string language, ushort useHttps, ushort allowSelfSigned, string adapterOverride)
        {
            try
            {
                _bridge.Configure(endpoint, username, password, language, useHttps, allowSelfSigned, adapterOverride);
                _configurationFailed = false;
            }
            catch (Exception ex)
            {
                _configurationFailed = true;
                // Only an exception message exactly equal to "SessionConflict" maps to
                // SessionConflict. Any other message, such as a bad endpoint, becomes
                // InvalidParameter.
                CanonicalError error = ex.Message == "SessionConflict" ? CanonicalError.SessionConflict : CanonicalError.InvalidParameter;
                var callback = ConnectionCallback;
                if (callback != null) callback(0, 0, "Auto", (ushort)error,
                    error == CanonicalError.SessionConflict
                        ? "This Session_Key is already configured for another device or account."
                        : "Attach a session and provide valid device connection settings.");
            }
        }

        public void Connect()
        {
            // After a failed Configure the error is already on the connection callback, so
            // returning here avoids reporting it a second time.
            if (_configurationFailed) return;
            // Every exception from the core's Connect is reported as InvalidParameter with the
            // same hint text, whatever the exception actually was.
            try { _bridge.Connect(); }
            catch (Exception)
            {
                var callback = ConnectionCallback;
                if (callback != null)
                    callback(0, 0, "Auto", (ushort)CanonicalError.InvalidParameter, "Configure the device connection before connecting.");
            }
        }
        public void Disconnect() { _bridge.Disconnect(); }
        public void Refresh() { _bridge.Refresh(); }
        public void SetPollingInterval(ushort seconds) { _bridge.SetPollingInterval(seconds); }
        /// <summary>
        /// Returns 1 only when a session exists and its capability set reports the given name. A
        /// null session returns 0.
        /// </summary>
        public ushort Supports(string capability)
        { return _bridge.Session != null && _bridge.Session.State.Capabilities.Supports(capability) ? (ushort)1 : (ushort)0; }
        /// <summary>
        /// The counts are clamped to 65535 because the interface carries ushort values. A missing
        /// session counts as 0.
        /// </summary>
        public ushort PresetCount() { return _bridge.Session == null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Presets.Count); }
        public ushort OutputCount() { return _bridge.Session == null ? (ushort)0 : (ushort)Math.Min(ushort.MaxValue, _bridge.Session.State.Outputs.Count); }
        public string FourKOwner() { return _bridge.Session == null ? string.Empty : Safe(_bridge.Session.State.FourKOutputId); }
        /// <summary>
        /// The id is a ushort, so concatenation always produces a plain integer literal. Because
        /// the call goes through Execute, a recall also starts the pending-preset tracking.
        /// </summary>
        public void RecallPreset(ushort id) { Execute((ushort)DeviceOperation.RecallPreset, "{\"id\":" + id + "}"); }
        public void SetMode(string mode) { Execute((ushort)DeviceOperation.SetWorkMode, JsonValue.Object().Set("mode", JsonValue.From(mode)).ToString()); }

        /// <summary>
        /// Checks run in this order: session present, operation defined, arguments parse, arguments
        /// form an object. Each failure reports success 0 through OperationCallback and returns
        /// without touching the session. Only a request that passes all four checks reaches
        /// Session.Execute.
        /// </summary>
        public void Execute(ushort operation, string argumentsJson)
        {
            // The cast accepts any ushort. The Enum.IsDefined check below rejects numbers with no
            // DeviceOperation member and reports them as Unsupported.
            DeviceOperation op = (DeviceOperation)operation;
            if (_bridge.Session == null)
            {
                ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first.");
                return;
            }
            if (!Enum.IsDefined(typeof(DeviceOperation), op))
            {
                ReportOperationFailure(operation, CanonicalError.Unsupported, "Unknown device operation.");
                return;
            }
            JsonValue args;
            // A null or empty string stands for "no arguments" and becomes an empty object. Any
            // parse exception is reported as InvalidParameter.
            try { args = string.IsNullOrEmpty(argumentsJson) ? JsonValue.Object() : JsonValue.Parse(argumentsJson); }
            catch (Exception)
            {
                ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a valid JSON object.");
                return;
            }
            if (args.Kind != JsonKind.Object)
            {
                ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Arguments_JSON must be a JSON object.");
                return;
            }
            // Pending state starts only after the arguments are validated, so malformed JSON never
            // leaves a preset stuck as pending. The sequence number returned here is captured by
            // the completion delegate.
            int presetSequence = op == DeviceOperation.RecallPreset ? BeginPresetRequest(args) : 0;
            // On single-window dock sessions, each preset whose Id equals the requested id adds
            // its SourceId as expected_stream_id. A missing id reads as -1.
            if (op == DeviceOperation.RecallPreset && _bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            {
                foreach (PresetInfo preset in _bridge.Session.State.Presets)
                    if (preset.Id == args.Get("id").AsInt(-1))
                        args.Set("expected_stream_id", JsonValue.From(preset.SourceId));
            }
            // The key is a fixed prefix plus the enum member name. For the three output operations
            // it also carries the target, taken from id and falling back to interface. For
            // example, SetOutput with id "HDMI" gets a key ending ":SetOutput:HDMI", so different
            // outputs get different keys.
            string policyKey = "simpl:" + op;
            if (op == DeviceOperation.SetOutput || op == DeviceOperation.SetOutputAudio || op == DeviceOperation.SetOutputResolution)
                policyKey += ":" + args.Get("id").AsString(args.Get("interface").AsString(string.Empty));
            // When the session reports any of these three capabilities, null is passed in place of
            // the key.
            bool sessionSerializes = _bridge.Session.State.Capabilities.Supports("Multiview") ||
                                     _bridge.Session.State.Capabilities.Supports("RecorderChannels") ||
                                     _bridge.Session.State.Capabilities.Supports("NdiAppliance");
            _bridge.Session.Execute(op, args, QueuePriority.High, sessionSerializes ? null : policyKey,
                delegate(DeviceOperation completed, AdapterResult result)
                {
                    // Passing the captured sequence means only the newest recall's completion
                    // clears the pending flag.
                    if (op == DeviceOperation.RecallPreset) CompletePresetRequest(presetSequence);
                    var callback = OperationCallback;
                    if (callback != null) callback((ushort)completed, result.Success ? (ushort)1 : (ushort)0, (ushort)result.Error, Safe(result.Message));
                    var data = DataCallback;
                    // Data is published only on success. It is run through JsonRedactor and cut to
                    // 8192 characters, so a large payload is truncated rather than rejected.
                    if (data != null && result.Success) data((ushort)completed, SafeLong(JsonRedactor.Redact(result.Data).ToString()));
                });
        }

        private void ReportOperationFailure(ushort operation, CanonicalError error, string message)
        {
            var callback = OperationCallback;
            // The raw operation number is echoed even when it is not a defined DeviceOperation, so
            // the caller can match the failure to its request.
            if (callback != null) callback(operation, 0, (ushort)error, message);
        }

        /// <summary>
        /// Runs on attach and on every session state change. It publishes every section in a fixed
        /// order, and the four Publish helpers it calls also update page fields and the cached
        /// recorder rows.
        /// </summary>
        private void OnStateChanged(CanonicalState state)
        {
            var connection = ConnectionCallback;
            if (connection != null)
                connection((ushort)state.Connection, state.Authenticated ? (ushort)1 : (ushort)0, state.Adapter.ToString(), (ushort)state.Error, Safe(state.ErrorMessage));
            var device = DeviceCallback;
            if (device != null)
                device(Safe(state.Device.Model), Safe(state.Device.Hostname), Safe(state.Device.Firmware), Safe(state.Device.HardwareVersion), Safe(state.Device.SerialNumber), (ushort)state.Mode, (ushort)(state.Revision & 0xFFFF));
            var preset = PresetCallback;
            if (preset != null)
            {
                // A row-0 call with blank values comes before the list. It marks the start of a
                // new list so consumers can clear rows left over from a longer one.
                preset(0, 0, string.Empty, 0);
                // At most 100 presets and 16 outputs are sent, each numbered from 1 in state
                // order.
                int count = Math.Min(100, state.Presets.Count);
                for (int i = 0; i < count; i++) preset((ushort)(i + 1), (ushort)state.Presets[i].Id, Safe(state.Presets[i].Name), state.Presets[i].Current ? (ushort)1 : (ushort)0);
            }
            var output = OutputCallback;
            if (output != null)
            {
                output(0, string.Empty, string.Empty, 0, string.Empty, string.Empty);
                int count = Math.Min(16, state.Outputs.Count);
                for (int i = 0; i < count; i++) output((ushort)(i + 1), Safe(state.Outputs[i].Id), Safe(state.Outputs[i].Type), state.Outputs[i].Connected ? (ushort)1 : (ushort)0, Safe(state.Outputs[i].ConfiguredResolution), Safe(state.Outputs[i].ActualResolution));
            }
            PublishPresetNavigation(state);
            PublishMultiview(state);
            PublishDock(state);
            PublishRecorder(state);
            EncoderState encoder = state.Encoder;
            var encodeCallback = EncoderCallback;
            if (encodeCallback != null)
                encodeCallback(Flag(encoder.InputSignal), Safe(encoder.InputSource), Safe(encoder.SourceResolution), Safe(encoder.FrameRate), Safe(encoder.Codec), Word(encoder.Bitrate), Flag(encoder.NdiHighBandwidthActive), Flag(encoder.NdiHxActive), Word(encoder.Connections), Safe(encoder.Status));
            DecoderState decoder = state.Decoder;
            var decodeCallback = DecoderCallback;
            if (decodeCallback != null)
                decodeCallback(Safe(decoder.SourceId), Safe(decoder.SourceName), Safe(decoder.SourceUrl), Flag(decoder.Online), Safe(decoder.SourceType), Safe(decoder.Resolution), Safe(decoder.FrameRate), Safe(decoder.Codec), Word(decoder.Bitrate), Word(decoder.AudioSampling), Word(decoder.AudioChannels), Safe(decoder.Status), Safe(decoder.Warning));
            var tally = TallyCallback;
            if (tally != null) tally(Flag(state.Tally.Program), Flag(state.Tally.Preview));
            var record = RecordCallback;
            if (record != null) record(Flag(state.Record.Recording), Flag(state.Record.StorageReady), Word(state.Record.StorageFreeMegabytes), Safe(state.Record.Status));
            var health = SystemCallback;
            if (health != null) health(Word(state.System.CpuPercent), Word(state.System.MemoryPercent), Word(state.System.DiskPercent), Word(state.System.TemperatureCelsius), Flag(state.System.MaintenanceEnabled));
        }

        /// <summary>
        /// Null and empty strings both become empty. Anything longer is cut to 255 characters to
        /// fit the string callbacks.
        /// </summary>
        private static string Safe(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 255 ? value : value.Substring(0, 255);
        }

        /// <summary>
        /// Same rule as Safe, but the limit is 8192 characters, for JSON payloads.
        /// </summary>
        private static string SafeLong(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= 8192 ? value : value.Substring(0, 8192);
        }

        private static ushort Flag(bool value) { return value ? (ushort)1 : (ushort)0; }
        /// <summary>
        /// Clamps to the ushort range and truncates toward zero. For example, -3 gives 0, 12.9
        /// gives 12 and 70000 gives 65535.
        /// </summary>
        private static ushort Word(double value) { return value <= 0 ? (ushort)0 : value >= ushort.MaxValue ? ushort.MaxValue : (ushort)value; }

        private void Unsubscribe()
        {
            if (_subscribedSession != null)
                _subscribedSession.StateChanged -= OnStateChanged;
            _subscribedSession = null;
        }

        public void Dispose()
        {
            // Unsubscribes before disposing the core, so no state event can reach this object once
            // disposal of the core has begun.
            Unsubscribe();
            _bridge.Dispose();
        }

        /// <summary>Dock callbacks. Slot 1=USB, 2=HDMI, 3=DP; preset status slots 1-10.</summary>
        public TorsarenDockOutputCallback DockOutputCallback { get; set; }
        /// <summary>
        /// Dock output rows use slot 1 for USB, 2 for HDMI and 3 for DP. The dock preset status
        /// rows cover slots 1 to 10 of the current preset page.
        /// </summary>
        public TorsarenDockStatusCallback DockStatusCallback { get; set; }
        public TorsarenDockResolutionCallback DockResolutionCallback { get; set; }
        public TorsarenDockPresetStatusCallback DockPresetStatusCallback { get; set; }

        public void SelectDockOutput(ushort slot)
        {
            // A slot outside 1 to 3 is reported under the SetOutput operation code. A valid slot
            // changes only the local selection and republishes the dock; nothing is sent to the
            // device.
            if (slot < 1 || slot > 3) { ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.InvalidParameter, "Output selection must be 1=USB, 2=HDMI or 3=DP."); return; }
            _dockOutput = new string[] { "USB", "HDMI", "DP" }[slot - 1];
            if (_bridge.Session != null) PublishDock(_bridge.Session.State);
        }

        public void ApplyDockOutput(string resolution, ushort audio, string color)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutput)) return;
            // id and audio_enable are always sent. Resolution and color sampling are added only
            // for HDMI or DP, and color only when it is not empty. For example, USB with audio 1
            // sends {"id":"USB","audio_enable":true}.
            JsonValue args = JsonValue.Object().Set("id", JsonValue.From(_dockOutput)).Set("audio_enable", JsonValue.From(audio != 0));
            if (_dockOutput != "USB") { args.Set("resolution", JsonValue.From(resolution)); if (!string.IsNullOrEmpty(color)) args.Set("color_sampling", JsonValue.From(color)); }
            Execute((ushort)DeviceOperation.SetOutput, args.ToString());
        }

        public void SetDockGain(string gain)
        {
            if (!DockReady((ushort)DeviceOperation.SetOutputGain)) return;
            double value;
            // The gain is parsed with the invariant culture, so "-12.5" is accepted and "-12,5" is
            // rejected. NaN, infinity and values outside -40 to 20 inclusive are reported as
            // InvalidParameter.
            if (!double.TryParse(gain, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) ||
                double.IsNaN(value) || double.IsInfinity(value) || value < -40 || value > 20)
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputGain, CanonicalError.InvalidParameter, "Gain must be a number from -40 to +20 dB."); return; }
            Execute((ushort)DeviceOperation.SetOutputGain, JsonValue.Object().Set("gain", JsonValue.From(value)).ToString());
        }

        public void SetDockFourK(string target)
        {
            // A null target becomes empty and the text is upper-cased, so "hdmi" is sent as
            // "HDMI".
            if (DockReady((ushort)DeviceOperation.SetOutputFourK)) Execute((ushort)DeviceOperation.SetOutputFourK, JsonValue.Object().Set("interface", JsonValue.From((target ?? "").ToUpperInvariant())).ToString());
        }

        /// <summary>Apply the resolution at the one-based positive-list slot, preserving color/audio fields.</summary>
        public void ApplyDockResolutionSlot(ushort slot, ushort audio, string color)
        {
            // USB is refused with Unsupported because its resolution is not set here. Otherwise
            // the one-based slot picks a row of resolutionChoices, and that row's id goes through
            // ApplyDockOutput, which checks DockReady again.
            if (!DockReady((ushort)DeviceOperation.SetOutput)) return;
            if (_dockOutput == "USB")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.Unsupported, "USB resolution is negotiated by the host."); return; }
            JsonValue choices = _bridge.Session.State.Qsys.Get("resolutionChoices");
            // The slot must fall within the choices currently cached. For example, with 5 choices,
            // slot 6 is rejected.
            if (slot < 1 || slot > choices.ArrayValue.Count)
            { ReportOperationFailure((ushort)DeviceOperation.SetOutput, CanonicalError.InvalidParameter, "Select a reported resolution row."); return; }
            ApplyDockOutput(choices.ArrayValue[slot - 1].Get("id").AsString(""), audio, color);
        }

        private bool DockReady(ushort operation)
        {
            // A dock command needs a live session (Online), and only then is the dock capability
            // checked. A session that is merely attached fails with Offline.
            if (_bridge.Session == null || _bridge.Session.State.Connection != ConnectionPhase.Online)
            { ReportOperationFailure(operation, CanonicalError.Offline, "Connect the device first."); return false; }
            if (!_bridge.Session.State.Capabilities.Supports("SingleWindowDock"))
            { ReportOperationFailure(operation, CanonicalError.Unsupported, "This session does not support a single-window dock."); return false; }
            return true;
        }

        private void PublishDock(CanonicalState state)
        {
            if (DockOutputCallback == null && DockStatusCallback == null && DockResolutionCallback == null && DockPresetStatusCallback == null)
                return; // dock-disabled runtimes pay no per-state projection cost
            // When not ready, the callbacks are still called, but with empty or zero values, so
            // the panel clears instead of keeping stale data.
            bool ready = state.Connection == ConnectionPhase.Online && state.Capabilities.Supports("SingleWindowDock");
            string[] names = { "USB", "HDMI", "DP" };
            if (DockOutputCallback != null)
                for (int slot = 1; slot <= 3; slot++)
                {
                    JsonValue output = JsonValue.Null();
                    // Scans every cached output and keeps the last one whose id equals the slot's
                    // name. When none matches, the slot reads as absent.
                    if (ready) foreach (JsonValue candidate in state.Qsys.Get("outputs").ArrayValue)
                        if (candidate.Get("id").AsString("") == names[slot - 1]) output = candidate;
                    bool exists = output.Kind == JsonKind.Object;
                    // For USB, connected means usb_port is greater than 0, and codec and port
                    // number are sent. For HDMI and DP, the connected field is used and codec is
                    // always empty.
                    DockOutputCallback((ushort)slot, names[slot - 1], Flag(exists),
                        Flag(slot == 1 ? output.Get("usb_port").AsInt(0) > 0 : output.Get("connected").AsBoolean(false)),
                        Flag(output.Get("audio_enable").AsBoolean(false)), Safe(output.Get("resolution").AsString("")),
                        Safe(output.Get("actual_resolution").AsString("")), Safe(output.Get("color_sampling").AsString("")),
                        Safe(slot == 1 ? output.Get("codec").AsString("") : ""), Word(output.Get("usb_port").AsInt(0)),
                        output.Get("audio_sampling").AsString(""), output.Get("audio_channels").AsString(""));
                }
            // Gain, uptime and temperature come from GetFeedback, so they follow its realtime and
            // fallback rules. The 4K owner and the authentication flag are shown only while ready.
            if (DockStatusCallback != null)
                DockStatusCallback(Safe(ready ? state.FourKOutputId : ""), Safe(ready ? GetFeedback("OutputGain") : ""),
                    Safe(ready ? GetFeedback("UptimeSeconds") : ""), Safe(ready ? GetFeedback("Temperature") : ""),
                    Flag(ready && _bridge.Session.AuthenticationDisabled));
            if (DockResolutionCallback != null)
            {
                JsonValue choices = state.Qsys.Get("resolutionChoices");
                // Resolution rows can only be allowed when the selected dock output is also listed
                // in the canonical outputs.
                bool output = false; foreach (OutputInfo o in state.Outputs) if (o.Id == _dockOutput) output = true;
                for (int slot = 1; slot <= 8; slot++)
                {
                    JsonValue choice = ready && slot <= choices.ArrayValue.Count ? choices.ArrayValue[slot - 1] : JsonValue.Null();
                    // A row is allowed when the output exists, the output is not USB, the choice
                    // is an object, and the choice either does not require the 4K owner or the
                    // selected output is that owner. For example, a requires_4k_owner row on HDMI
                    // is disallowed while FourKOutputId is "DP".
                    bool allowed = output && _dockOutput != "USB" && choice.Kind == JsonKind.Object && (!choice.Get("requires_4k_owner").AsBoolean(false) || state.FourKOutputId == _dockOutput);
                    DockResolutionCallback((ushort)slot, choice.Get("id").AsString(""), Flag(allowed));
                }
            }
            if (DockPresetStatusCallback != null)
                for (int slot = 1; slot <= 10; slot++)
                {
                    // The preset id is (page-1)*10+slot, with no PresetMinimum offset. For
                    // example, page 2, slot 3 looks up id 13.
                    PresetInfo preset = ready ? FindPreset(state, (_presetPage - 1) * 10 + slot) : null;
                    DockPresetStatusCallback((ushort)slot, preset == null ? "" : preset.Status);
                }
        }

        // ----- Multiview operator interface -----

        public TorsarenListPageCallback ListPageCallback { get; set; }
        /// <summary>
        /// Multiview list, canvas and window callbacks, fed by PublishMultiview.
        /// </summary>
        public TorsarenListRowCallback ListRowCallback { get; set; }
        public TorsarenCanvasCallback CanvasCallback { get; set; }
        public TorsarenWindowCallback WindowCallback { get; set; }

        /// <summary>kind 1=Sources, 2=Preview, 3=Layouts.</summary>
        public void SetMultiviewPage(ushort kind, ushort page)
        {
            // An unknown kind is ignored without any report. Page 0 becomes 1, and a page past the
            // end is brought back to the last page on the republish below.
            if (kind < 1 || kind > 3) return;
            _listPages[kind - 1] = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) PublishMultiview(_bridge.Session.State);
        }

        /// <summary>
        /// Word caps the step at 65535, and PublishMultiview then pulls it back to the real page
        /// count.
        /// </summary>
        public void NextMultiviewPage(ushort kind)
        { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(_listPages[kind - 1] + 1)); }

        /// <summary>
        /// The Math.Max keeps the page at 1 or above, so going back from page 1 stays on page 1.
        /// </summary>
        public void PreviousMultiviewPage(ushort kind)
        { if (kind >= 1 && kind <= 3) SetMultiviewPage(kind, Word(Math.Max(1, _listPages[kind - 1] - 1))); }

        /// <summary>Select the output and position that the canvas and Take actions address.</summary>
        public void SetCanvasTarget(string outputId, ushort positionId)
        {
            // A null output becomes empty. The canvas is republished at once, and the
            // active-output command is sent to the device only while the session is Online.
            _canvasOutput = outputId ?? ""; _canvasPosition = positionId;
            if (_bridge.Session != null)
            {
                PublishMultiview(_bridge.Session.State);
                if (_bridge.Session.State.Connection == ConnectionPhase.Online)
                    Execute((ushort)DeviceOperation.SetMultiviewActiveOutput, CanvasTarget().ToString());
            }
        }

        private JsonValue CanvasTarget()
        {
            // Each call builds a new object, so callers can add fields such as stream_id without
            // affecting other commands.
            return JsonValue.Object().Set("output_id", JsonValue.From(_canvasOutput)).Set("pos_id", JsonValue.From(_canvasPosition));
        }

        public void TakeSource(string streamId)
        { Execute((ushort)DeviceOperation.SelectSource, CanvasTarget().Set("stream_id", JsonValue.From(streamId)).ToString()); }
        public void TakePreview(ushort previewId)
        { Execute((ushort)DeviceOperation.SetOutputPosPreview, CanvasTarget().Set("preview_id", JsonValue.From(previewId)).ToString()); }
        public void ApplyLayout(ushort layoutId)
        { Execute((ushort)DeviceOperation.SetOutputPosLayout, CanvasTarget().Set("layout_id", JsonValue.From(layoutId)).ToString()); }
        public void ClearCanvasWindow()
        { Execute((ushort)DeviceOperation.ClearOutputPos, CanvasTarget().ToString()); }
        public void AddSourceToPreview(string streamId)
        {
            // Preview add and remove do not use the canvas target, only the stream or preview id.
            Execute((ushort)DeviceOperation.AddPreview,
                JsonValue.Object().Set("stream_id", JsonValue.From(streamId)).ToString());
        }

        public void RemovePreviewEntry(ushort previewId)
        {
            Execute((ushort)DeviceOperation.RemovePreview,
                JsonValue.Object().Set("preview_id", JsonValue.From(previewId)).ToString());
        }

        /// <summary>Resolves a loaded positive-list row through the canonical list-specific action.</summary>
        public void SelectMultiviewRow(ushort kind, ushort slot)
        {
            // The operation is chosen before validation so that each failure carries the code of
            // the action the row would have run. A kind outside 1 to 3 maps to the layout
            // operation.
            ushort operation = kind == 1 ? (ushort)DeviceOperation.SelectSource
                : kind == 2 ? (ushort)DeviceOperation.SetOutputPosPreview
                : (ushort)DeviceOperation.SetOutputPosLayout;
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a session first."); return; }
            if (!_bridge.Session.State.Capabilities.Supports("Multiview")) { ReportOperationFailure(operation, CanonicalError.Unsupported, "Multiview is unavailable."); return; }
            // Slots are 1 to 10 because each page shows ten rows.
            if (kind < 1 || kind > 3 || slot < 1 || slot > 10) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Choose a loaded list row."); return; }
            JsonValue rows = ListRows(_bridge.Session.State, kind);
            // Same row mapping as PublishMultiview. For example, page 3, slot 4 gives index 23,
            // which must exist in the cached list.
            int index = (_listPages[kind - 1] - 1) * 10 + slot - 1;
            if (index >= rows.ArrayValue.Count) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "This list row is empty."); return; }
            JsonValue row = rows.ArrayValue[index];
            // Sources take the row id as stream id. Preview rows send both their preview id and
            // their stream id. Layout rows send their layout_id, each copied from the row as
            // stored.
            if (kind == 1) TakeSource(row.Get("id").AsString(""));
            else if (kind == 2) Execute((ushort)DeviceOperation.SetOutputPosPreview, CanvasTarget().Set("preview_id", row.Get("id")).Set("stream_id", row.Get("stream_id")).ToString());
            else Execute((ushort)DeviceOperation.SetOutputPosLayout, CanvasTarget().Set("layout_id", row.Get("layout_id")).ToString());
        }

        private static JsonValue ListRows(CanonicalState state, int kind)
        {
            // Kind 2 selects Preview, kind 1 selects Sources, and any other kind selects Layouts.
            return kind == 2 ? state.Multiview.Preview : kind == 1 ? state.Multiview.Sources : state.Multiview.Layouts;
        }

        private void PublishMultiview(CanonicalState state)
        {
            // Lists are shown only when the session is online, authenticated and has Multiview.
            // Otherwise empty arrays are used, so every row is blank and each list is page 1 of 1.
            bool ready = state.Connection == ConnectionPhase.Online && state.Authenticated && state.Capabilities.Supports("Multiview");
            for (int kind = 1; kind <= 3; kind++)
            {
                JsonValue rows = ready ? ListRows(state, kind) : JsonValue.Array();
                // Ceiling of the row count over 10, with a minimum of 1. For example, 0 rows give
                // 1 page, 10 give 1 and 11 give 2.
                int pageCount = Math.Max(1, (rows.ArrayValue.Count + 9) / 10);
                // Writes the clamp back into the field, so a list that shrank also moves later
                // SelectMultiviewRow lookups to a valid page.
                _listPages[kind - 1] = Word(Math.Min(_listPages[kind - 1], pageCount));
                if (ListPageCallback != null) ListPageCallback((ushort)kind, _listPages[kind - 1], Word(pageCount), Word(rows.ArrayValue.Count));
                if (ListRowCallback != null) for (int slot = 1; slot <= 10; slot++)
                {
                    int index = (_listPages[kind - 1] - 1) * 10 + slot - 1;
                    JsonValue row = index < rows.ArrayValue.Count ? rows.ArrayValue[index] : JsonValue.Null();
                    // Layout rows use layout_id, and other kinds use id. The third text field is
                    // the resolution for Preview, "group / type" for Sources and the layout count
                    // for Layouts. The present flag marks real rows, as opposed to padding.
                    ListRowCallback((ushort)kind, (ushort)slot, Safe(row.Get(kind == 3 ? "layout_id" : "id").AsString("")),
                        Safe(row.Get(kind == 2 ? "stream_name" : "name").AsString("")),
                        Safe(kind == 2 ? row.Get("resolution").AsString("") : kind == 1 ? row.Get("group_name").AsString("") + " / " + row.Get("type").AsString("") : row.Get("layout_count").AsString("")),
                        Flag(row.Kind != JsonKind.Null), Word(row.Get("status").AsInt(0)));
                }
            }
            // The canvas is looked up by the selected output id. When not ready it is Null, so
            // every canvas and window field comes out empty.
            JsonValue canvas = ready ? state.Multiview.Canvases.Get(_canvasOutput) : JsonValue.Null();
            // The canvas position list, the key "id" and the selected position as text are handed
            // to D350Adapter.Find to get the selected window.
            JsonValue window = D350Adapter.Find(canvas.Get("position"), "id", _canvasPosition.ToString());
            // A window counts as occupied only when it is enabled and carries a non-empty stream
            // id.
            bool occupied = window.Get("enable").AsBoolean(false) && window.Get("stream_id").AsString("").Length > 0;
            string resolution = window.Get("resolution").AsString("");
            // The final flag needs an occupied window with status 2 and a resolution that is
            // non-empty and does not start with "0x0". For example, "0x0@0" leaves it 0.
            if (CanvasCallback != null) CanvasCallback(_canvasOutput, Word(canvas.Get("layout_id").AsInt(0)), _canvasPosition,
                Safe(window.Get("stream_id").AsString("")), Safe(window.Get("stream_name").AsString("")), Safe(resolution), Flag(occupied),
                Flag(occupied && window.Get("status").AsInt(0) == 2 && resolution.Length > 0 && !resolution.StartsWith("0x0", StringComparison.Ordinal)));
            // Always sixteen rows, filled in the canvas position array's order rather than by
            // window id. Missing entries are sent as blanks.
            if (WindowCallback != null) for (int i = 0; i < 16; i++)
            {
                JsonValue w = i < canvas.Get("position").ArrayValue.Count ? canvas.Get("position").ArrayValue[i] : JsonValue.Null();
                WindowCallback((ushort)(i + 1), Word(w.Get("id").AsInt(0)), Safe(w.Get("stream_id").AsString("")), Safe(w.Get("stream_name").AsString("")), Safe(w.Get("resolution").AsString("")), Word(w.Get("status").AsInt(0)));
            }
        }

        // ----- N40-family operator helpers -----

        public string N40Field(ushort operation, string field)
        {
            // The section name is "n40_" plus the numeric operation code. For example, operation
            // 12 reads "n40_12". With no session, a null state is passed to
            // QsysProjection.ReadField.
            CanonicalState state = _bridge.Session == null ? null : _bridge.Session.State;
            return QsysProjection.ReadField(state, "n40_" + operation, field);
        }
        public ushort N40Flag(ushort operation, string field)
        {
            string value = N40Field(operation, field);
            // Only the exact texts "true" and "1" count as set. Anything else, including "True" or
            // empty, gives 0.
            return value == "true" || value == "1" ? (ushort)1 : (ushort)0;
        }
        public ushort N40Verified(ushort operation)
        {
            // Returns 1 when N40PlusAdapter.Verification returns a value for the operation, and 0
            // when it returns none.
            return N40PlusAdapter.Verification((DeviceOperation)operation).HasValue ? (ushort)1 : (ushort)0;
        }
        public void N40Name(string name) { Execute((ushort)DeviceOperation.SetHostname, JsonValue.Object().Set("name", JsonValue.From(name)).ToString()); }
        public void N40Identity(string device, string channel, string group)
        {
            Execute((ushort)DeviceOperation.SetNdiHbConfig, JsonValue.Object()
                .Set("device_name", JsonValue.From(device))
                .Set("channel_name", JsonValue.From(channel))
                .Set("device_group", JsonValue.From(group)).ToString());
        }
        /// <summary>
        /// The ushort is concatenated straight into the JSON, so the quality is always a
        /// non-negative integer literal.
        /// </summary>
        public void N40Quality(ushort value) { Execute((ushort)DeviceOperation.ConfigureEncoder, "{\"quality\":" + value + "}"); }
        public void N40Audio(ushort volume, ushort channels, string signal, string level)
        {
            Execute((ushort)DeviceOperation.SetInputAudio, JsonValue.Object()
                .Set("volume", JsonValue.From(volume))
                .Set("channels", JsonValue.From(channels))
                .Set("signal", JsonValue.From(signal))
                .Set("level", JsonValue.From(level)).ToString());
        }
        public void N40Source(string name, string url, string group)
        {
            Execute((ushort)DeviceOperation.SelectSource, JsonValue.Object()
                .Set("name", JsonValue.From(name)).Set("url", JsonValue.From(url)).Set("group", JsonValue.From(group)).ToString());
        }
        public void N40Save(ushort slot, string name, string url, string group)
        {
            Execute((ushort)DeviceOperation.SavePreset, JsonValue.Object()
                .Set("position", JsonValue.From(slot)).Set("name", JsonValue.From(name)).Set("url", JsonValue.From(url)).Set("group", JsonValue.From(group)).ToString());
        }
        public void N40Delete(ushort slot)
        {
            Execute((ushort)DeviceOperation.DeletePreset, "{\"id\":" + slot + "}");
        }
        public void N40Blank(string color)
        {
            Execute((ushort)DeviceOperation.SetBlankColor, JsonValue.Object().Set("BlankColor", JsonValue.From(color)).ToString());
        }
        public void N40Output(string resolution, ushort fps100)
        {
            // The frame rate arrives in hundredths. For example, 5994 becomes 59.94 and 2500
            // becomes 25.
            Execute((ushort)DeviceOperation.SetOutputResolution, JsonValue.Object().Set("resolution", JsonValue.From(resolution)).Set("frame_rate", JsonValue.From(fps100 / 100.0)).ToString());
        }
        public void N40Gain(ushort offset)
        {
            // The offset maps 0 to 80 onto -40 to +40 dB. For example, 40 gives 0 and 55 gives 15.
            // The arithmetic is done as int, so small offsets go negative instead of wrapping.
            Execute((ushort)DeviceOperation.SetOutputGain, "{\"audio_gain\":" + (offset - 40) + "}");
        }
        public void N40Ptz(string action, ushort speed, ushort preset)
        {
            Execute((ushort)DeviceOperation.PtzControl, JsonValue.Object().Set("action", JsonValue.From(action)).Set("speed", JsonValue.From(speed)).Set("id", JsonValue.From(preset)).ToString());
        }
        public void N40Tally(ushort pgm, ushort pvw)
        {
            Execute((ushort)DeviceOperation.SetTally, "{\"pgm\":" + pgm + ",\"pvw\":" + pvw + "}");
        }
        public void N40Reboot(ushort confirm)
        {
            // The confirmed flag is sent only when confirm is non-zero. Otherwise the arguments
            // are an empty object.
            Execute((ushort)DeviceOperation.Reboot, confirm != 0 ? "{\"confirmed\":true}" : "{}");
        }
        public void N40RestartCodec(ushort confirm)
        {
            Execute((ushort)DeviceOperation.RestartCodec, confirm != 0 ? "{\"confirmed\":true}" : "{}");
        }

        // ----- Preset operator interface -----

        public TorsarenPresetPageCallback PresetPageCallback { get; set; }
        /// <summary>
        /// Preset navigation callbacks, fed by PublishPresetNavigation.
        /// </summary>
        public TorsarenPresetSlotCallback QuickPresetCallback { get; set; }
        public TorsarenPresetSlotCallback PresetPinCallback { get; set; }
        public TorsarenPresetPendingCallback PresetPendingCallback { get; set; }

        /// <summary>Selects the one-based page of the ordered 10-slot Quick Select bank.</summary>
        public void SetPresetPage(ushort page)
        {
            // Page 0 becomes 1. The dock is republished too because its preset status rows follow
            // the same page.
            _presetPage = page == 0 ? (ushort)1 : page;
            if (_bridge.Session != null) { PublishPresetNavigation(_bridge.Session.State); PublishDock(_bridge.Session.State); }
        }

        public void PreviousPresetPage() { SetPresetPage(_presetPage > 1 ? (ushort)(_presetPage - 1) : (ushort)1); }
        /// <summary>
        /// Stops at 65535 instead of wrapping. PublishPresetNavigation then lowers the page to the
        /// real page count.
        /// </summary>
        public void NextPresetPage() { SetPresetPage(_presetPage < ushort.MaxValue ? (ushort)(_presetPage + 1) : _presetPage); }

        /// <summary>Recalls the previous/next device preset with wraparound.</summary>
        public void PreviousPreset() { RecallAdjacentPreset(-1); }
        /// <summary>
        /// NextPreset and PreviousPreset pass +1 and -1, which RecallAdjacentPreset uses to step
        /// through the cached presets by id.
        /// </summary>
        public void NextPreset() { RecallAdjacentPreset(1); }

        /// <summary>
        /// Without a preset list it reports Offline when there is no session, and InvalidParameter
        /// when the list is empty.
        /// </summary>
        private void RecallAdjacentPreset(int direction)
        {
            CanonicalState state = _bridge.Session == null ? null : _bridge.Session.State;
            if (state == null || state.Presets.Count == 0)
            {
                ReportOperationFailure((ushort)DeviceOperation.RecallPreset,
                    state == null ? CanonicalError.Offline : CanonicalError.InvalidParameter,
                    "Load the device preset list first.");
                return;
            }
            // While a recall is pending, stepping starts from the requested id rather than the
            // device's current flag, so quick repeated presses keep advancing.
            int currentId = _presetPending ? _pendingPresetId : -1;
            if (!_presetPending)
                for (int index = 0; index < state.Presets.Count; index++)
                    if (state.Presets[index].Current) { currentId = state.Presets[index].Id; break; }

            PresetInfo next = null, wrap = null;
            // One pass tracks two candidates: wrap, the lowest id (or highest when going back),
            // and next, the nearest id strictly past the current one. For example, with ids 1, 3,
            // 7 and current 3, next picks 7. From 7 nothing is greater, so it wraps to 1. With no
            // current id every candidate is skipped and the wrap end is used.
            for (int index = 0; index < state.Presets.Count; index++)
            {
                PresetInfo candidate = state.Presets[index];
                if (wrap == null || (direction > 0 ? candidate.Id < wrap.Id : candidate.Id > wrap.Id)) wrap = candidate;
                if (currentId < 0 || (direction > 0 ? candidate.Id <= currentId : candidate.Id >= currentId)) continue;
                if (next == null || (direction > 0 ? candidate.Id < next.Id : candidate.Id > next.Id)) next = candidate;
            }
            // The list is non-empty here, so wrap is always set. Word clamps a negative id to 0.
            RecallPreset(Word((next ?? wrap).Id));
        }

        private int BeginPresetRequest(JsonValue arguments)
        {
            ++_presetRequestSequence;
            // A missing or non-numeric id records 0 as the pending id. The pending callback fires
            // before the command is sent.
            _pendingPresetId = Word(arguments.Get("id").AsInt(0));
            _presetPending = true;
            PublishPresetPending();
            return _presetRequestSequence;
        }

        private void CompletePresetRequest(int sequence)
        {
            // A completion from an older request returns early, leaving the newer request's
            // pending state in place.
            if (sequence != _presetRequestSequence) return;
            _presetPending = false;
            _pendingPresetId = 0;
            PublishPresetPending();
        }

        private void PublishPresetPending()
        {
            var callback = PresetPendingCallback;
            if (callback != null) callback(_pendingPresetId, Flag(_presetPending));
        }

        /// <summary>Recalls an empty-valid fixed slot: 1-10 use the selected page, 1-100 use pin order.</summary>
        public void RecallQuickPreset(ushort slot) { RecallPresetPosition(slot, true); }
        /// <summary>
        /// Quick slots are 1 to 10 on the selected page. Pin slots are 1 to 100 counted from the
        /// range start.
        /// </summary>
        public void RecallPresetPin(ushort slot) { RecallPresetPosition(slot, false); }
        private void RecallPresetPosition(ushort slot, bool quick)
        {
            if (_bridge.Session == null) { ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.Offline, "Attach a session first."); return; }
            CanonicalState state = _bridge.Session.State;
            // For example, with PresetMinimum 1 on page 2, quick slot 3 gives id 13. With
            // PresetMinimum 0, pin slot 5 gives id 4.
            int id = state.Capabilities.PresetMinimum + (quick ? (_presetPage - 1) * 10 : 0) + slot - 1;
            // The id is rejected when the slot is out of bounds, the id is past PresetMaximum, or
            // no cached preset has that id. Only existing presets are recalled.
            if (slot == 0 || slot > (quick ? 10 : 100) || id > state.Capabilities.PresetMaximum || FindPreset(state, id) == null)
            { ReportOperationFailure((ushort)DeviceOperation.RecallPreset, CanonicalError.InvalidParameter, "This preset slot is empty or outside the device range."); return; }
            RecallPreset((ushort)id);
        }

        private void PublishPresetNavigation(CanonicalState state)
        {
            // A disconnect or authentication failure clears the pending recall, because no
            // completion is expected after the link drops.
            if (state.Connection == ConnectionPhase.Disconnected || state.Connection == ConnectionPhase.AuthFailed)
            { _presetPending = false; _pendingPresetId = 0; }
            PublishPresetPending();
            int minimum = state.Capabilities.PresetMinimum, maximum = state.Capabilities.PresetMaximum;
            // The range count is used only when the Preset capability exists and the range is not
            // inverted. For example, minimum 1 and maximum 64 give 64 ids, which makes 7 pages.
            int rangeCount = state.Capabilities.Supports("Preset") && maximum >= minimum ? maximum - minimum + 1 : 0;
            // Sessions without a single-window dock show presets in any connection phase. Dock
            // sessions show them only when Online.
            bool ready = !state.Capabilities.Supports("SingleWindowDock") || state.Connection == ConnectionPhase.Online;
            int pageCount = Math.Max(1, (rangeCount + 9) / 10);
            if (_presetPage > pageCount) _presetPage = (ushort)pageCount;
            PresetInfo current = null;
            for (int i = 0; ready && i < state.Presets.Count; i++) if (state.Presets[i].Current) { current = state.Presets[i]; break; }
            var page = PresetPageCallback;
            // When not ready, the count is 0 and no current preset is reported, though the page
            // numbers are still sent.
            if (page != null) page(_presetPage, (ushort)pageCount, ready ? Word(state.Presets.Count) : (ushort)0,
                current == null ? (ushort)0 : Word(current.Id), Flag(current != null), current == null ? string.Empty : Safe(current.Name));
            var quick = QuickPresetCallback;
            if (quick != null) for (int slot = 1; slot <= 10; slot++)
                PublishSlot(quick, state, slot, minimum + (_presetPage - 1) * 10 + slot - 1, rangeCount > 0 && ready, maximum);
            var pin = PresetPinCallback;
            if (pin != null) for (int slot = 1; slot <= 100; slot++)
                PublishSlot(pin, state, slot, minimum + slot - 1, rangeCount > 0 && ready, maximum);
        }

        private static void PublishSlot(TorsarenPresetSlotCallback callback, CanonicalState state, int slot, int id, bool hasRange, int maximum)
        {
            // A slot shows its id whenever the id lies in the device range, even if no preset is
            // stored there. Name, present and current are set only for a stored preset.
            bool exists = hasRange && id >= 0 && id <= maximum;
            PresetInfo preset = exists ? FindPreset(state, id) : null;
            callback((ushort)slot, exists ? Word(id) : (ushort)0, preset == null ? string.Empty : Safe(preset.Name),
                Flag(preset != null), Flag(preset != null && preset.Current));
        }

        private static PresetInfo FindPreset(CanonicalState state, int id)
        {
            // Linear search that returns the first preset with a matching id, or null.
            for (int i = 0; i < state.Presets.Count; i++) if (state.Presets[i].Id == id) return state.Presets[i];
            return null;
        }

        /// <summary>Returns a projected value from the cached state.</summary>
        public string GetMetric(string section, string field)
        {
            // QsysProjection.ReadField does the lookup. The result is capped at 255 characters,
            // and an empty string is returned when there is no session.
            return _bridge.Session == null ? string.Empty : Safe(QsysProjection.ReadField(_bridge.Session.State, section, field));
        }

        /// <summary>Returns a bounded section as redacted JSON.</summary>
        public string GetSection(string section)
        {
            // With no session, "{}" is returned. Otherwise the section is redacted and capped at
            // 8192 characters.
            return _bridge.Session == null ? "{}" : SafeLong(JsonRedactor.Redact(_bridge.Session.State.Qsys.Get(section)).ToString());
        }

        public string PresetIdAt(ushort index)
        {
            // The index is one-based. Index 0, or an index past the preset count, returns an empty
            // string.
            if (_bridge.Session == null || index == 0 || index > _bridge.Session.State.Presets.Count) return string.Empty;
            return _bridge.Session.State.Presets[index - 1].Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string PresetNameAt(ushort index)
        {
            return _bridge.Session == null || index == 0 || index > _bridge.Session.State.Presets.Count ? string.Empty : Safe(_bridge.Session.State.Presets[index - 1].Name);
        }

        public void SetEncodingMode(string mode) { Execute((ushort)DeviceOperation.SetEncodingMode, JsonValue.Object().Set("mode", JsonValue.From(mode)).ToString()); }
        public void SetDeviceName(string name) { Execute((ushort)DeviceOperation.SetChannelName, JsonValue.Object().Set("name", JsonValue.From(name)).ToString()); }
        public void SelectVideoInput(string source) { Execute((ushort)DeviceOperation.SetInputSource, JsonValue.Object().Set("source", JsonValue.From(source)).ToString()); }
        /// <summary>
        /// The gain offset maps 0 to 80 onto -40 to +40, the same as N40Gain.
        /// </summary>
        public void SetAudioInput(string source, ushort gainOffset) { Execute((ushort)DeviceOperation.SetInputAudioSource, JsonValue.Object().Set("source", JsonValue.From(source)).Set("gain", JsonValue.From(gainOffset - 40)).ToString()); }
        public void SetResolution(string interfaceId, string resolution) { Execute((ushort)DeviceOperation.SetOutputResolution, JsonValue.Object().Set("id", JsonValue.From(interfaceId)).Set("resolution", JsonValue.From(resolution)).ToString()); }
        /// <summary>
        /// Always addresses output_id 1 and pos_id 0, with the gain shifted by 40 as above.
        /// </summary>
        public void SetOutputGain(ushort gainOffset) { Execute((ushort)DeviceOperation.SetOutputGain, JsonValue.Object().Set("output_id", JsonValue.From(1)).Set("pos_id", JsonValue.From(0)).Set("gain", JsonValue.From(gainOffset - 40)).ToString()); }
        public void RefreshQsys() { if (_bridge.Session != null) _bridge.Session.RefreshQsys(); }

        public void SetNdiIdentity(ushort hx, string channel, string group, string connection)
        {
            Execute((ushort)(hx != 0 ? DeviceOperation.SetNdiHXIdentity : DeviceOperation.SetNdiIdentity),
                JsonValue.Object().Set("channel_name", JsonValue.From(channel)).Set("group", JsonValue.From(group)).Set("connection", JsonValue.From(connection)).ToString());
        }
        public void SetSelectedAudioEncoder(ushort index, ushort gainOffset, string bitrate)
        {
            // The index is a one-based row of the audioEncoders telemetry list. The id is sent as
            // read, even when it is empty.
            string id = GetListField("audioEncoders", index, "id");
            JsonValue args = JsonValue.Object().Set("audio_id", JsonValue.From(id)).Set("gain", JsonValue.From(gainOffset - 40));
            // A blank bitrate leaves the field out, so the device keeps its current value. A given
            // bitrate must parse as a positive finite number.
            if (!string.IsNullOrEmpty(bitrate))
            {
                double bitrateValue;
                if (!double.TryParse(bitrate, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out bitrateValue) ||
                    double.IsNaN(bitrateValue) || double.IsInfinity(bitrateValue) || bitrateValue <= 0)
                { ReportOperationFailure((ushort)DeviceOperation.SetEncoderAudio, CanonicalError.InvalidParameter, "Audio bitrate must be a positive number, or blank to keep current."); return; }
                args.Set("bitrate", JsonValue.From(bitrateValue));
            }
            Execute((ushort)DeviceOperation.SetEncoderAudio, args.ToString());
        }
        public void SetSelectedStream(ushort index, ushort enabled)
        {
            string id = GetListField("streams", index, "id");
            // An index with no stream row is refused before anything is sent.
            if (id.Length == 0) { ReportOperationFailure((ushort)DeviceOperation.SetStream, CanonicalError.InvalidParameter, "Select an existing stream first."); return; }
            Execute((ushort)DeviceOperation.SetStream, JsonValue.Object().Set("stream_id", JsonValue.From(id)).Set("stream_enable", JsonValue.From(enabled != 0)).ToString());
        }
        public void SetSelectedResolution(string outputInterface, ushort index)
        {
            string id = GetListField("resolutionChoices", index, "id");
            // Rows without an id fall back to their name as the resolution value.
            if (id.Length == 0) id = GetListField("resolutionChoices", index, "name");
            if (id.Length == 0) { ReportOperationFailure((ushort)DeviceOperation.SetOutputResolution, CanonicalError.InvalidParameter, "Select an existing resolution first."); return; }
            SetResolution(outputInterface, id);
        }
        public void SetNdiQuality(ushort hx, string value)
        {
            // N5N6 sessions set quality through the identity operation. Every other family,
            // including no session, sets target_bitrate on the N60 video encoder. Either way the
            // value must be an integer.
            bool n5n6 = _bridge.Session != null && _bridge.Session.State.Adapter == AdapterFamily.N5N6;
            ushort operation = n5n6 ? (ushort)(hx != 0 ? DeviceOperation.SetNdiHXIdentity : DeviceOperation.SetNdiIdentity)
                : (ushort)(hx != 0 ? DeviceOperation.SetN60HXVideoEncoder : DeviceOperation.SetN60VideoEncoder);
            SetScalarControl(operation, n5n6 ? "quality" : "target_bitrate", value, false, false);
        }
        public void SetN60VideoField(ushort hx, string field, string value)
        {
            ushort operation = hx != 0 ? (ushort)DeviceOperation.SetN60HXVideoEncoder : (ushort)DeviceOperation.SetN60VideoEncoder;
            if (!ControlFamily(AdapterFamily.N50N60, operation)) return;
            // Only color_depth and yuv are accepted, plus mode_version and hx_version for the HX
            // encoder. yuv is sent as text, and the others as integers.
            if (field != "color_depth" && field != "yuv" && !(hx != 0 && (field == "mode_version" || field == "hx_version")))
            { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Unsupported video setting."); return; }
            SetScalarControl(operation, field, value, field == "yuv", false);
        }
        public void SetNetField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetN60NetEncoder)) return;
            switch (field)
            {
                case "mode": case "control_rate": case "target_bitrate": case "framerate_mode":
                case "target_bitrate_custom": case "max_bitrate": case "gop_length": case "framerate_custom":
                    // control_rate is sent as text. The other listed Net fields must be integers,
                    // and any other field is reported as unsupported.
                    SetScalarControl((ushort)DeviceOperation.SetN60NetEncoder, field, value, field == "control_rate", false); break;
                default: ReportOperationFailure((ushort)DeviceOperation.SetN60NetEncoder, CanonicalError.InvalidParameter, "Unsupported Net setting."); break;
            }
        }
        public void SetN60OutputField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // Only these five output fields are accepted. Each is sent as an integer, through the
            // SetOutputAudio operation.
            if (field != "output_framerate" && field != "hdmi_channels" && field != "hdcp" && field != "out_colorspace" && field != "output_bitdepth_mode")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N60 output setting."); return; }
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio, field, value, false, false);
        }
        public void SetHdmiMapping(ushort channel1, ushort channel2, ushort channel3, ushort channel4, ushort channel5, ushort channel6, ushort channel7, ushort channel8)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // Builds eight entries in order, mapping output channel n to the nth argument. For
            // example, channel1 = 2 sends output 1 with source 2.
            ushort[] channels = { channel1, channel2, channel3, channel4, channel5, channel6, channel7, channel8 };
            JsonValue mapping = JsonValue.Array();
            for (int index = 0; index < channels.Length; index++) {
                mapping.ArrayValue.Add(JsonValue.Object().Set("output_channel", JsonValue.From(index + 1)).Set("source_channel", JsonValue.From(channels[index])));
            }
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("hdmi_channels_mapping", mapping).ToString());
        }
        public void SetLineMapping(ushort left, ushort right)
        {
            if (!ControlFamily(AdapterFamily.N50N60, (ushort)DeviceOperation.SetOutputAudio)) return;
            // The existing Line Out mapping must be cached as an array of exactly eight entries,
            // because the whole mapping is sent back with only the first two changed.
            JsonValue source = _bridge.Session.State.Qsys.Get("outputAudio").Get("line_out_channels_mapping");
            if (source.Kind != JsonKind.Array || source.ArrayValue.Count != 8)
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Refresh output audio before changing Line Out mapping."); return; }
            // Re-parsing the text makes an independent copy, so the cached state is not edited
            // before the device confirms.
            JsonValue mutable = JsonValue.Parse(source.ToString());
            mutable.ArrayValue[0].Set("source_channel", JsonValue.From(left));
            mutable.ArrayValue[1].Set("source_channel", JsonValue.From(right));
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("line_out_channels_mapping", mutable).ToString());
        }
        public void SetN6AudioField(string field, string value)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutputAudio)) return;
            if (field != "enable" && field != "mute" && field != "samplerate" && field != "channels" && field != "gain")
            { ReportOperationFailure((ushort)DeviceOperation.SetOutputAudio, CanonicalError.InvalidParameter, "Unsupported N6 audio setting."); return; }
            // enable and mute must be 0, 1, true or false and are sent as booleans. samplerate,
            // channels and gain must be integers.
            SetScalarControl((ushort)DeviceOperation.SetOutputAudio, field, value, false, field == "enable" || field == "mute");
        }
        public void SetU4Audio(string outputInterface, ushort enabled)
        {
            if (!ControlFamily(AdapterFamily.U4, (ushort)DeviceOperation.SetOutputAudio)) return;
            Execute((ushort)DeviceOperation.SetOutputAudio, JsonValue.Object().Set("id", JsonValue.From(outputInterface)).Set("audio_enable", JsonValue.From(enabled != 0)).ToString());
        }
        public void SetN6VideoEnabled(ushort enabled)
        {
            if (!ControlFamily(AdapterFamily.N5N6, (ushort)DeviceOperation.SetOutput)) return;
            Execute((ushort)DeviceOperation.SetOutput, JsonValue.Object().Set("output_id", JsonValue.From(1)).Set("type", JsonValue.From("video")).Set("enable", JsonValue.From(enabled != 0)).ToString());
        }
        public void SetExactOutputGain(string value)
        {
            // This has no family check. The text must be an integer, which is sent as the gain
            // field.
            SetScalarControl((ushort)DeviceOperation.SetOutputGain, "gain", value, false, false);
        }
        private bool ControlFamily(AdapterFamily family, ushort operation)
        {
            // No session gives Offline. A session of a different adapter family gives Unsupported.
            // Only a matching family returns true.
            if (_bridge.Session == null) { ReportOperationFailure(operation, CanonicalError.Offline, "Attach a device session first."); return false; }
            if (_bridge.Session.State.Adapter != family) { ReportOperationFailure(operation, CanonicalError.Unsupported, "This setting is not available for the selected device family."); return false; }
            return true;
        }
        private void SetScalarControl(ushort operation, string field, string value, bool text, bool boolean)
        {
            JsonValue scalar;
            // Text values must be non-empty and are sent as strings. Boolean values must be 0, 1,
            // true or false, compared case-sensitively.
            if (text)
            {
                if (string.IsNullOrEmpty(value)) { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Choose a value before applying."); return; }
                scalar = JsonValue.From(value);
            }
            else if (boolean)
            {
                if (value != "0" && value != "1" && value != "true" && value != "false") { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Boolean setting must be 0 or 1."); return; }
                scalar = JsonValue.From(value == "1" || value == "true");
            }
            else
            {
                // Numeric text is parsed invariantly; a comma decimal is not JSON.
                double number;
                // Exponents are allowed by NumberStyles.Float, so "1e3" sends 1000. "12.5" fails
                // the Truncate test and is rejected.
                if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out number) ||
                    double.IsNaN(number) || double.IsInfinity(number) || Math.Truncate(number) != number)
                { ReportOperationFailure(operation, CanonicalError.InvalidParameter, "Setting must be a finite integer."); return; }
                scalar = JsonValue.From(number);
            }
            Execute(operation, JsonValue.Object().Set(field, scalar).ToString());
        }


        /// <summary>Cube-R1 recorder-channel dashboard. Channels are 1-based positions 1-9.</summary>
        public TorsarenCubeRecordHandler CubeRecordCallback { get; set; }
        /// <summary>
        /// Recorder callbacks. Channels are numbered 1 to 9, and source rows 1 to 10 per page.
        /// </summary>
        public TorsarenCubeChannelHandler CubeChannelCallback { get; set; }
        public TorsarenCubeSourcePageHandler CubeSourcePageCallback { get; set; }
        public TorsarenCubeSourceRowHandler CubeSourceRowCallback { get; set; }
        public TorsarenCubeStorageHandler CubeStorageCallback { get; set; }

        public void CubeSetPage(ushort page)
        { _cubePage = page < 1 ? (ushort)1 : page; if (_bridge.Session != null) PublishRecorder(_bridge.Session.State); }
        public void CubeStepPage(ushort next)
        { CubeSetPage(next != 0 ? (ushort)Math.Min(ushort.MaxValue, _cubePage + 1) : (ushort)Math.Max(1, _cubePage - 1)); }

        /// <summary>Apply a layout for the given number of channels.</summary>
        public void CubeSetLayout(ushort count)
        { Execute((ushort)DeviceOperation.SetOutputPosLayout, JsonValue.Object().Set("count", JsonValue.From(count)).ToString()); }
        public void CubeRefreshRecord()
        { Execute((ushort)DeviceOperation.RefreshRecordStatus, "{}"); Execute((ushort)DeviceOperation.RecordStorage, "{}"); }
        public void CubeRecordAll(ushort start)
        { Execute(start != 0 ? (ushort)DeviceOperation.RecordStart : (ushort)DeviceOperation.RecordStop, "{}"); }
        public void CubeRecordChannel(ushort channel, ushort start)
        { CubeChannelCommand(start != 0 ? DeviceOperation.RecordStartChannel : DeviceOperation.RecordStopChannel, channel, JsonValue.Object()); }
        public void CubeClearChannel(ushort channel)
        { CubeChannelCommand(DeviceOperation.ClearWindow, channel, JsonValue.Object()); }
        public void CubeRenameChannel(ushort channel, string name)
        { CubeChannelCommand(DeviceOperation.RenameRecordChannel, channel, JsonValue.Object().Set("name", JsonValue.From(name))); }

        /// <summary>Select one of the 10 loaded source rows of the current page for a channel.</summary>
        public void CubeSelectSource(ushort channel, ushort slot)
        {
            // The slot must hold a row from the last publish. An empty slot on a short last page
            // is refused.
            if (slot < 1 || slot > 10 || _cubeRows[slot - 1] == null)
            { ReportOperationFailure((ushort)DeviceOperation.SelectSource, CanonicalError.InvalidParameter, "Choose a loaded source row (1-10)."); return; }
            // The cached row is copied by re-parsing, so setting position does not change the row
            // held in _cubeRows.
            CubeChannelCommand(DeviceOperation.SelectSource, channel, JsonValue.Parse(_cubeRows[slot - 1].ToString()));
        }

        /// <summary>Guarded variant: the row must still match the given name, address and group.</summary>
        public void CubeSelectSourceChecked(ushort channel, ushort slot, string name, string address, string group)
        {
            JsonValue row = slot >= 1 && slot <= 10 ? _cubeRows[slot - 1] : null;
            // Name, ip and disc_name must all still equal the values the caller displayed.
            // Otherwise the list has changed since it was shown and the selection is refused.
            if (row == null || row.Get("name").AsString("") != name || row.Get("ip").AsString("") != address ||
                row.Get("disc_name").AsString("") != group)
            { ReportOperationFailure((ushort)DeviceOperation.SelectSource, CanonicalError.InvalidParameter, "Source row changed; refresh and choose again."); return; }
            CubeChannelCommand(DeviceOperation.SelectSource, channel, JsonValue.Parse(row.ToString()));
        }

        private void CubeChannelCommand(DeviceOperation op, ushort channel, JsonValue args)
        {
            // Channels 1 to 9 become zero-based positions 0 to 8. For example, channel 4 is sent
            // as position 3.
            if (channel < 1 || channel > 9)
            { ReportOperationFailure((ushort)op, CanonicalError.InvalidParameter, "Choose channel 1-9."); return; }
            args.Set("position", JsonValue.From(channel - 1));
            Execute((ushort)op, args.ToString());
        }
        private void PublishRecorder(CanonicalState s)
        {
            // Each field needs the session Online with RecorderChannels, plus the recorder's own
            // validity flag for that part. Otherwise it is sent as 0 or empty.
            bool ready = s.Connection == ConnectionPhase.Online && s.Capabilities.Supports("RecorderChannels");
            RecorderState r = s.Recorder;
            bool status = ready && r.StatusValid, channels = ready && r.ChannelsValid;
            if (CubeRecordCallback != null)
                CubeRecordCallback(Flag(status), Flag(status && s.Record.Recording), Flag(status && r.Saving),
                    Flag(channels), channels ? Word(r.ChannelCount) : (ushort)0, ready && r.Mode >= 0 ? Word(r.Mode) : ushort.MaxValue);
            if (CubeChannelCallback != null)
                for (int i = 0; i < 9; i++)
                {
                    // CubeR1Adapter.Channel fetches each of the nine channels by zero-based index.
                    // Absent channels publish present 0 and blank text.
                    JsonValue ch = channels ? CubeR1Adapter.Channel(r.Channels, i) : JsonValue.Null();
                    CubeChannelCallback((ushort)(i + 1), Flag(ch.Kind != JsonKind.Null), Flag(CubeR1Adapter.Bit(ch.Get("isRecording"))),
                        Safe(ch.Get("name").AsString("")), Safe(ch.Get("stream_id").AsString("")),
                        Safe(ch.Get("ip").AsString("")), Safe(ch.Get("recordingDuration").AsString("")));
                }
            int total = ready ? r.Sources.ArrayValue.Count : 0;
            // Ceiling of sources over 10, with a minimum of 1. For example, 25 sources give 3
            // pages, and page 5 is pulled back to 3.
            int pages = Math.Max(1, (total + 9) / 10);
            _cubePage = (ushort)Math.Min(_cubePage, pages);
            if (CubeSourcePageCallback != null) CubeSourcePageCallback(_cubePage, Word(pages), Word(total));
            // Runs even when no row callback is set, so _cubeRows always matches the current page
            // for CubeSelectSource.
            for (int slot = 0; slot < 10; slot++)
            {
                int index = (_cubePage - 1) * 10 + slot;
                JsonValue row = index < total ? r.Sources.ArrayValue[index] : null;
                _cubeRows[slot] = row;
                if (CubeSourceRowCallback != null) CubeSourceRowCallback((ushort)(slot + 1), Flag(row != null),
                    row == null ? "" : Safe(row.Get("name").AsString("")), row == null ? "" : Safe(row.Get("ip").AsString("")),
                    row == null ? "" : Safe(row.Get("disc_name").AsString("")));
            }
            if (CubeStorageCallback != null)
                CubeStorageCallback(Flag(ready && r.StorageValid), ready && r.StorageValid ? Word(r.Storage.Get("disk").ArrayValue.Count) : (ushort)0,
                    ready && r.StorageValid ? Safe(r.Storage.Get("choose").AsString("")) : "", ready && r.StorageValid ? SafeLong(r.Storage.ToString()) : "{}");
        }
        public void SetRealtimeEnabled(ushort enabled)
        {
            // Passed straight to the session. Without a session the call does nothing.
            if (_bridge.Session != null) _bridge.Session.SetRealtimeEnabled(enabled);
        }

        /// <summary>Returns realtime or cached telemetry by name as text.</summary>
        public string GetFeedback(string name)
        {
            // Names are case-insensitive. Lookups run in this order: realtime health keys,
            // encoding suppression, no-signal input suppression, fresh realtime values, then
            // prefix families (net, hb, hx, decode), then the named cached fields.
            if (_bridge.Session == null || string.IsNullOrEmpty(name)) return string.Empty;
            CanonicalState state = _bridge.Session.State;
            JsonValue q = state.Qsys ?? JsonValue.Object(), input = q.Get("capture"), inputAudio = q.Get("inputAudio"), runtime = q.Get("deviceRuntime");
            string key = name.ToLowerInvariant(), feedback = string.Empty;
            if (key == "realtimefresh") return _bridge.Session.RealtimeFresh ? "1" : "0";
            if (key == "realtimestatus") return Safe(_bridge.Session.RealtimeStatus);
            if (SuppressEncodingMeasurement(q, key)) return string.Empty;
            // When the input reports no signal, these input fields return empty rather than a
            // last-known value.
            if ((key == "inputresolution" || key == "inputcolorformat") &&
                BooleanText(FirstNode(input, "video_signal", "signal", "input_signal")) == "0")
                return string.Empty;
            if (key == "inputcolordepth" && BooleanText(FirstNode(input, "video_signal", "signal", "input_signal")) == "0")
                return string.Empty;
            // Realtime data is consulted only while the session reports it fresh. A stale snapshot
            // is replaced by Null, so cached telemetry is used instead.
            string realtimeValue = RealtimeFeedback(_bridge.Session.RealtimeFresh ? q.Get("codecRuntime") : JsonValue.Null(), key);
            if (realtimeValue.Length > 0) return Safe(realtimeValue);
            // Prefixes are stripped before dispatch. For example, "NetCodec" becomes field
            // "codec", "HbBitrateBps" becomes hb with field "bitratebps", and "DecodeIp" becomes
            // field "ip".
            if (key.StartsWith("net", StringComparison.Ordinal)) feedback = NetFeedback(q, key.Substring(3));
            else if (key.StartsWith("hb", StringComparison.Ordinal) || key.StartsWith("hx", StringComparison.Ordinal)) feedback = EncodingFeedback(state, key.Substring(0, 2), key.Substring(2));
            else if (key.StartsWith("decode", StringComparison.Ordinal)) feedback = DecoderFeedback(q.Get("decoder"), key.Substring(6));
            else switch (key)
            {
                case "encodingmode": feedback = FirstTelemetry(q.Get("encodingMode"), "encode_mode", "select"); break;
                case "inputsignal": feedback = BooleanText(FirstNode(input, "video_signal", "signal", "input_signal")); break;
                case "inputresolution": feedback = SuppressWithoutSignal(input, Resolution(input, true)); break;
                case "inputframerate": feedback = SuppressWithoutSignal(input, FirstTelemetry(input, "real_fr", "src_frame_rate", "frame_rate", "framerate")); break;
                case "inputsource": feedback = FirstTelemetry(input, "source", "video_source"); break;
                case "inputcolorformat": feedback = SuppressWithoutSignal(input, FirstTelemetry(input, "color_format", "color_sampling")); break;
                case "inputcolordepth": feedback = SuppressWithoutSignal(input, FirstTelemetry(input, "color_depth")); break;
                case "inputcolorspace": feedback = SuppressWithoutSignal(input, FirstTelemetry(input, "color_space")); break;
                case "inputaspectratio": feedback = SuppressWithoutSignal(input, FirstTelemetry(input, "aspect_ratio")); break;
                case "inputscan": feedback = SuppressWithoutSignal(input, FlagLabel(input.Get("interlaced"), "Interlaced", "Progressive")); break;
                case "inputhdr": feedback = SuppressWithoutSignal(input, FlagLabel(input.Get("hdr_status"), "HDR", "SDR")); break;
                case "inputaudiosource": feedback = FirstTelemetry(inputAudio, "source", "signal"); break;
                // Audio sample rate and channels try the input-audio section first, then fall back
                // to the capture section.
                case "inputaudiosamplerate": feedback = FirstTelemetry(inputAudio, "samplerate", "audio_sampling"); if (feedback.Length == 0) feedback = FirstTelemetry(input, "audio_sampling", "sample_rate"); break;
                case "inputaudiochannels": feedback = FirstTelemetry(inputAudio, "channels", "audio_channels"); if (feedback.Length == 0) feedback = FirstTelemetry(input, "audio_channels"); break;
                case "inputaudiogain": feedback = FirstTelemetry(inputAudio, "volume", "gain"); break;
                // Each alias is tried in order, and the first scalar value found wins, including
                // the dotted nested paths.
                case "cpupercent": feedback = FirstTelemetry(runtime, "cpu.percent", "cpu.precent", "cpu.usage", "cpu_payload", "cpu_usage", "cpu"); break;
                case "memorypercent": feedback = FirstTelemetry(runtime, "mem.percent", "mem.precent", "memory.percent", "memory.precent", "memory.usage", "memory_usage", "memory_percent", "mem_percent");
                    // When no percent field exists, usage is computed from used and total memory.
                    // For example, used 512 and total 2048 gives "25". A zero or missing total
                    // leaves it empty.
                    double used, total; if (feedback.Length == 0 && TelemetryNumber(runtime.Get("mem_used"), out used) && TelemetryNumber(runtime.Get("mem_total"), out total) && total > 0)
                        feedback = (used / total * 100).ToString("G15", System.Globalization.CultureInfo.InvariantCulture); break;
                case "temperature": feedback = FirstTelemetry(runtime, "cpu_temperature", "cpuTemperature", "cpu_temp", "system_temperature", "systemTemperature", "temperature.value", "temperature"); break;
                case "uptimeseconds": feedback = FirstTelemetry(runtime, "uptime.uptime", "persisTime.uptime", "persisTime", "persis", "uptime", "uptime_seconds"); break;
                // Output gain is read from the window that QsysProjection.Window selects in the
                // decoder section.
                case "outputgain": feedback = FirstTelemetry(QsysProjection.Window(q.Get("decoder")), "output_audio_gain", "gain");
                    break;
            }
            return Safe(feedback);
        }

        /// <summary>
        /// Applies only to hb, hx or net keys. Resolution is hidden when there is no input signal.
        /// Bitrate, connections and audio bitrate are also hidden when the encoding mode excludes
        /// that encoder or the encoder is not running.
        /// </summary>
        private static bool SuppressEncodingMeasurement(JsonValue q, string key)
        {
            string encoding = key.StartsWith("hb", StringComparison.Ordinal) ? "hb" : key.StartsWith("hx", StringComparison.Ordinal) ? "hx" : key.StartsWith("net", StringComparison.Ordinal) ? "net" : string.Empty;
            if (encoding.Length == 0) return false;
            string tail = key.Substring(encoding.Length);
            bool measurement = tail == "bitratebps" || tail == "connections" || tail == "audiobitratebps";
            if (!measurement && tail != "resolution") return false;
            if (BooleanText(FirstNode(q.Get("capture"), "video_signal", "signal", "input_signal")) == "0") return true;
            if (!measurement) return false;
            string mode = FirstTelemetry(q.Get("encodingMode"), "encode_mode", "select");
            // A non-empty mode must mention the encoder. For hb, the mode also matches "0" or "2";
            // for hx, "1" or "2". An empty mode never suppresses.
            if (encoding == "net" && mode.Length > 0 && mode.IndexOf("net", StringComparison.Ordinal) < 0) return true;
            if (encoding != "net" && mode.Length > 0 && !(encoding == "hb" ?
                mode.IndexOf("hb", StringComparison.Ordinal) >= 0 || mode == "0" || mode == "2" :
                mode.IndexOf("hx", StringComparison.Ordinal) >= 0 || mode == "1" || mode == "2")) return true;
            JsonValue encoder = q.Get(encoding == "net" ? "net" : encoding + "Encoder");
            // For net, a streams array decides: one enabled and running stream is enough to show
            // measurements, and none hides them.
            if (encoding == "net" && q.Get("streams").Kind == JsonKind.Array)
            {
                foreach (JsonValue stream in q.Get("streams").ArrayValue)
                    if (BooleanText(stream.Get("enable")) == "1" && Running(stream.Get("status"))) return false;
                return true;
            }
            // The encoder is hidden when enable or started reads false, or its status is a
            // stopped-style word. Absent flags do not suppress.
            if (BooleanText(encoder.Get("enable")) == "0" || BooleanText(encoder.Get("started")) == "0") return true;
            string state = FirstTelemetry(encoder, "status").ToLowerInvariant();
            return state == "stopped" || state == "disabled" || state == "stop" || state == "0" || state == "false";
        }
        private static bool Running(JsonValue value)
        {
            string text = value.AsString(string.Empty).ToLowerInvariant();
            // A stream counts as running when its status is a true-like value or one of the listed
            // words, compared without regard to case.
            return BooleanText(value) == "1" || text == "running" || text == "start" || text == "started" || text == "connected";
        }

        private static string NetFeedback(JsonValue q, string field)
        {
            JsonValue net = q.Get("net");
            if (field == "codec")
            {
                string codec = FirstTelemetry(net, "video_codec", "codec", "codec_name");
                if (codec.Length > 0) return codec;
                string version = FirstTelemetry(net, "mode_version", "mode");
                // Without a codec name, mode version "1" maps to H.264 and "2" to H.265. Any other
                // value gives empty.
                return version == "1" ? "H.264" : version == "2" ? "H.265" : string.Empty;
            }
            if (field == "connections")
            {
                double total = 0; bool seen = false;
                foreach (JsonValue stream in q.Get("streams").ArrayValue)
                {
                    double connections;
                    // Only enabled, running streams with a non-negative numeric count add to the
                    // total. The result is empty when no stream qualifies, rather than "0".
                    if (BooleanText(stream.Get("enable")) != "1" || !Running(stream.Get("status")) || !TelemetryNumber(FirstNode(stream, "connections", "connection_count"), out connections) || connections < 0) continue;
                    total += connections; seen = true;
                }
                return seen ? Safe(total.ToString("G15", System.Globalization.CultureInfo.InvariantCulture)) : string.Empty;
            }
            return string.Empty;
        }

        private static string RealtimeFeedback(JsonValue live, string key)
        {
            if (live.Kind != JsonKind.Object) return string.Empty;
            string encoding = key.StartsWith("hb", StringComparison.Ordinal) ? "hb" : key.StartsWith("hx", StringComparison.Ordinal) ? "hx" : key.StartsWith("net", StringComparison.Ordinal) ? "net" : string.Empty;
            if (encoding.Length > 0)
            {
                string field = key.Substring(encoding.Length);
                // Video figures come from the encoder's node. Audio comes from pcm for hb, and
                // from aac for hx and net.
                JsonValue video = live.Get("video_encode").Get(encoding), audio = live.Get("audio_encode").Get(encoding == "hb" ? "pcm" : "aac");
                switch (field)
                {
                    case "bitratebps": return FirstTelemetry(video, "bitrate_bps");
                    case "connections": return FirstTelemetry(video, "connection_num", "connections", "connection_count");
                    case "codec": return FirstTelemetry(video, "encode_type", "codec", "video_codec");
                    case "resolution": return FirstTelemetry(video, "resolution");
                    case "colorformat": return FirstTelemetry(video, "color_format");
                    case "colordepth": return FirstTelemetry(video, "color_depth");
                    case "audiobitratebps": return FirstTelemetry(audio, "bitrate_bps");
                    case "audiosamplerate": return FirstTelemetry(audio, "samplerate", "sample_rate");
                    case "audiochannels": return FirstTelemetry(audio, "channels");
                    // The audio codec name is inferred from which node exists: PCM for hb and AAC
                    // otherwise. It is empty when that node is not an object.
                    case "audiocodec": return audio.Kind == JsonKind.Object ? (encoding == "hb" ? "PCM" : "AAC") : string.Empty;
                }
            }
            // The input keys read the live video and audio source sections. Other keys fall
            // through and return empty.
            switch (key)
            {
                case "inputsource": return FirstTelemetry(live.Get("video_source"), "source");
                case "inputresolution": return FirstTelemetry(live.Get("video_source"), "resolution");
                case "inputcolorformat": return FirstTelemetry(live.Get("video_source"), "color_format");
                case "inputcolordepth": return FirstTelemetry(live.Get("video_source"), "color_depth");
                case "inputaudiosource": return FirstTelemetry(live.Get("audio_source"), "source");
                case "inputaudiosamplerate": return FirstTelemetry(live.Get("audio_source"), "samplerate", "sample_rate");
                case "inputaudiochannels": return FirstTelemetry(live.Get("audio_source"), "channels");
            }
            return string.Empty;
        }

        /// <summary>Counts the rows of a telemetry list section.</summary>
        public ushort GetListCount(string section)
        {
            // Returns 0 when the section does not resolve to an array. The count is capped at
            // 65535.
            JsonValue node = TelemetryList(section);
            return node.Kind == JsonKind.Array ? Word(node.ArrayValue.Count) : (ushort)0;
        }

        /// <summary>Returns one field of a telemetry list row.</summary>
        public string GetListField(string section, ushort index, string field)
        {
            JsonValue list = TelemetryList(section);
            // The index is one-based. Index 0, an index past the end, or a non-list section
            // returns an empty string.
            if (list.Kind != JsonKind.Array || index == 0 || index > list.ArrayValue.Count) return string.Empty;
            JsonValue value = TelemetryNode(list.ArrayValue[index - 1], field);
            // Objects and arrays come back as redacted JSON of up to 8192 characters. Scalars come
            // back as redacted text of up to 255 characters.
            return value.Kind == JsonKind.Array || value.Kind == JsonKind.Object ?
                SafeLong(JsonRedactor.Redact(value).ToString()) : Safe(JsonRedactor.Redact(value).AsString(string.Empty));
        }

        private JsonValue TelemetryList(string section)
        {
            // The section may be a dotted path. When it names an object, the first array found
            // under one of the listed alias keys is used instead.
            if (_bridge.Session == null || string.IsNullOrEmpty(section)) return JsonValue.Null();
            JsonValue typed = TelemetryNode(_bridge.Session.State.Qsys, section);
            if (typed.Kind == JsonKind.Array) return typed;
            foreach (string alias in new[] { "items", "list", "audio_encodes", "resolutions", "outputs" })
                if (typed.Get(alias).Kind == JsonKind.Array) return typed.Get(alias);
            return JsonValue.Null();
        }

        private static string EncodingFeedback(CanonicalState state, string encoding, string field)
        {
            // Reads three sibling sections named from the encoding prefix. For example, hb reads
            // "hb", "hbEncoder" and "hbStatus".
            JsonValue q = state.Qsys, configuration = q.Get(encoding), encoder = q.Get(encoding + "Encoder"), status = q.Get(encoding + "Status");
            if (field == "channel") return FirstTelemetry(configuration, "channel_name", "name");
            if (field == "group") return FirstTelemetry(configuration, "group", "device_group");
            if (field == "connection") return FirstTelemetry(configuration, "connection", "ndi_connection");
            // The target bitrate falls back to the configuration's quality when the encoder has no
            // target_bitrate.
            if (field == "targetbitrate") { string target = FirstTelemetry(encoder, "target_bitrate"); return target.Length > 0 ? target : FirstTelemetry(configuration, "quality"); }
            if (field == "codec")
            {
                string codec = FirstTelemetry(encoder, "video_codec", "codec", "codec_name");
                if (codec.Length == 0) codec = FirstTelemetry(configuration, "codec");
                string version = FirstTelemetry(encoder, "mode_version", "mode");
                // Only hx derives the codec from the mode version. For hb, an empty codec stays
                // empty.
                if (codec.Length == 0 && encoding == "hx") codec = version == "1" ? "H.264" : version == "2" ? "H.265" : string.Empty;
                return codec;
            }
            if (field == "bitratebps" || field == "connections")
            {
                string mode = FirstTelemetry(q.Get("encodingMode"), "encode_mode", "select");
                // Bitrate and connections appear only when the encoding mode includes this
                // encoder. Unlike the suppression check, an empty mode also hides them here.
                if (!(encoding == "hb" ? mode.IndexOf("hb", StringComparison.Ordinal) >= 0 || mode == "0" || mode == "2"
                    : mode.IndexOf("hx", StringComparison.Ordinal) >= 0 || mode == "1" || mode == "2")) return string.Empty;
                if (BooleanText(FirstNode(q.Get("capture"), "video_signal", "signal", "input_signal")) == "0") return string.Empty;
                if (field == "connections") return FirstTelemetry(status, "connections", "connection_count", "connection_num");
                string bitsPerSecond = FirstTelemetry(status, "bitrate_bps"); if (bitsPerSecond.Length > 0) return bitsPerSecond;
                // When only a kilobit figure exists, it is scaled to bits per second. For example,
                // 8000 becomes "8000000".
                double kilobits; return TelemetryNumber(FirstNode(status, "bitrate", "real_bitrate"), out kilobits)
                    ? (kilobits * 1000).ToString("G15", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
            }
            if (field.StartsWith("audio", StringComparison.Ordinal))
            {
                string binding = FirstTelemetry(configuration, "bind_audio");
                JsonValue audio = FindBoundAudio(q, binding);
                // Audio details come first from the encoder bound through bind_audio, and then
                // from the status section when the bound value is empty.
                if (field == "audiocodec") return FirstTelemetry(audio, "codec", "name") is string codec && codec.Length > 0 ? codec : FirstTelemetry(status, "audio_format");
                if (field == "audiosamplerate") return FirstTelemetry(audio, "samplerate") is string rate && rate.Length > 0 ? rate : FirstTelemetry(status, "audio_sampling", "sample_rate");
                if (field == "audiochannels") return FirstTelemetry(audio, "channels") is string channels && channels.Length > 0 ? channels : FirstTelemetry(status, "audio_channels");
            }
            return string.Empty;
        }
        private static JsonValue FindBoundAudio(JsonValue q, string binding)
        {
            if (string.IsNullOrEmpty(binding)) return JsonValue.Null();
            // Searches audioEncoders, then inputAudio.audio_encodes. A match is an exact id, or a
            // codec or name compared without regard to case, and the first match wins.
            foreach (JsonValue list in new[] { q.Get("audioEncoders"), q.Get("inputAudio").Get("audio_encodes") })
                foreach (JsonValue candidate in list.ArrayValue)
                    if (binding == candidate.Get("id").AsString(null) || string.Equals(binding, candidate.Get("codec").AsString(null), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(binding, candidate.Get("name").AsString(null), StringComparison.OrdinalIgnoreCase)) return candidate;
            return JsonValue.Null();
        }
        private static string DecoderFeedback(JsonValue data, string field)
        {
            // QsysProjection.DecoderSource picks the decoder's current source node. Each field
            // then tries its aliases in order.
            JsonValue current = QsysProjection.DecoderSource(data);
            switch (field)
            {
                case "name": return FirstTelemetry(current, "stream_name", "source_name", "name", "channel_name");
                case "ip": return FirstTelemetry(current, "stream_ip", "ip", "address");
                case "protocol": return FirstTelemetry(current, "protocol", "ndi_connection", "type");
                case "resolution": return Resolution(current, false);
                case "framerate": return FirstTelemetry(current, "frame_rate", "framerate");
                case "bitratekbps": return FirstTelemetry(current, "video_bitrate", "bitrate");
                case "audiosamplerate": return FirstTelemetry(current, "audio_sampling", "sample_rate");
                case "audiochannels": return FirstTelemetry(current, "audio_channels");
                case "audiocodec": return FirstTelemetry(current, "audio_codec", "audio_format", "audio");
                case "colorformat": return FirstTelemetry(current, "color_sampling", "color_format");
                case "colordepth": return FirstTelemetry(current, "color_depth");
                case "colorspace": return FirstTelemetry(current, "color_space", "color_format");
                case "aspectratio": return FirstTelemetry(current, "aspect_ratio");
                case "online":
                    // An explicit online value wins. Otherwise status 2 means "1", any other
                    // status means "0", and no status at all gives an empty string.
                    if (current.Get("online").Kind != JsonKind.Null) return BooleanText(current.Get("online"));
                    return current.Get("status").Kind == JsonKind.Null ? string.Empty : current.Get("status").AsInt(-1) == 2 ? "1" : "0";
                case "warning": return FirstTelemetry(current, "warning", "msg");
                default: return string.Empty;
            }
        }
        private static string Resolution(JsonValue data, bool input)
        {
            // Output resolution uses exact keys only and never falls through
            // to a generic width or height alias.
            if (!input)
            {
                string output = FirstTelemetry(data, "resolution", "actual_resolution");
                if (output.Length > 0) return output;
                // Without a resolution string, separate xRes and yRes values are joined. For
                // example, 1280 and 720 give "1280x720". Both must be present.
                string outputWidth = FirstTelemetry(data, "xRes"), outputHeight = FirstTelemetry(data, "yRes");
                return outputWidth.Length > 0 && outputHeight.Length > 0 ?
                    outputWidth + "x" + outputHeight : string.Empty;
            }
            // For input, the source width and height pairs are tried first. For example, src_xRes
            // 1920 and src_yRes 1080 give "1920x1080". Only when one is missing does it fall back
            // to the resolution strings.
            string width = FirstTelemetry(data, input ? "src_xRes" : "xRes", "width", "xRes");
            string height = FirstTelemetry(data, input ? "src_yRes" : "yRes", "height", "yRes");
            if (width.Length > 0 && height.Length > 0) return width + "x" + height;
            return input ?
                FirstTelemetry(data, "input_resolution", "src_resolution", "resolution") :
                FirstTelemetry(data, "resolution", "actual_resolution");
        }
        private static string SuppressWithoutSignal(JsonValue input, string value)
        {
            // A value is hidden only on an explicit no-signal reading. An absent signal field lets
            // the value through.
            return BooleanText(FirstNode(input, "video_signal", "signal", "input_signal")) == "0" ? string.Empty : value;
        }
        private static string FlagLabel(JsonValue value, string yes, string no)
        {
            string flag = BooleanText(value);
            // An unrecognised or missing flag gives an empty string rather than the "no" label.
            return flag == "1" ? yes : flag == "0" ? no : string.Empty;
        }
        private static string BooleanText(JsonValue value)
        {
            // Preserve the absence of a value instead of coercing it to false.
            // Consumers must never invent a normal/no-signal when telemetry is absent.
            string text = value.AsString(string.Empty).ToLowerInvariant();
            // True-like and false-like words map to "1" and "0" without regard to case. For
            // example, "Locked" gives "1" and "Off" gives "0".
            if (text == "true" || text == "1" || text == "locked" || text == "on") return "1";
            if (text == "false" || text == "0" || text == "none" || text == "off" || text == "unlocked") return "0";
            return string.Empty;
        }

        private static string FirstTelemetry(JsonValue node, params string[] fields)
        {
            // Only string, number or boolean nodes count. An object or array under an alias is
            // skipped, and the next alias is tried.
            foreach (string field in fields)
            {
                JsonValue value = TelemetryNode(node, field);
                if (value.Kind == JsonKind.String || value.Kind == JsonKind.Number || value.Kind == JsonKind.Boolean)
                    return value.AsString(string.Empty);
            }
            return string.Empty;
        }
        private static JsonValue FirstNode(JsonValue node, params string[] fields)
        {
            // Unlike FirstTelemetry, any non-null node is returned, including objects, so callers
            // can interpret the raw value themselves.
            foreach (string field in fields) { JsonValue value = TelemetryNode(node, field); if (value.Kind != JsonKind.Null) return value; }
            return JsonValue.Null();
        }
        /// <summary>Resolves a dotted/indexed telemetry path.</summary>
        private static JsonValue TelemetryNode(JsonValue node, string path)
        {
            // A null node gives Null, and an empty path returns the node itself.
            if (node == null) return JsonValue.Null();
            if (string.IsNullOrEmpty(path)) return node;
            // Brackets become dots, so "streams[0].name" walks streams, then 0, then name. Empty
            // segments are skipped.
            foreach (string segment in path.Replace("[", ".").Replace("]", "").Split('.'))
            {
                if (segment.Length == 0) continue;
                int index;
                // A numeric segment indexes only into arrays, and an out-of-range index gives
                // Null. On objects the segment is used as a key.
                if (node.Kind == JsonKind.Array && int.TryParse(segment, out index))
                    node = index >= 0 && index < node.ArrayValue.Count ? node.ArrayValue[index] : JsonValue.Null();
                else node = node.Get(segment);
            }
            return node;
        }
        private static bool TelemetryNumber(JsonValue value, out double number)
        {
            // Parses with the invariant culture and rejects NaN and infinity, so only finite
            // numbers reach the arithmetic.
            return double.TryParse(value.AsString(string.Empty), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number) &&
                !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }
}
