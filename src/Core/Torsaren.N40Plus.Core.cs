/*
 * Builds the HTTP API requests for one NDI encoder/decoder appliance and maps its JSON replies
 * onto the shared device state. Build checks each operation's arguments against the device's
 * ranges and the last known work mode, then emits a GET with a query string or a POST with a JSON
 * body, carrying the login cookie. Replies go through ParseEnvelope and then the overridden parse
 * and Apply hooks. The static Preflight, Verification and Verify methods name the read to run
 * before or after a change and judge whether the read-back shows the requested values.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Torsaren.N40Plus.Core {
    /// <summary>
    /// Adapter for one device family: Build turns operations into requests and the protected
    /// overrides turn replies into state.
    /// </summary>
    public sealed class N40PlusAdapter : DeviceAdapterBase {
        /// <summary>
        /// Username captured by Authenticate and reused in every later Cookie header; it stays null
        /// until a login request has been built.
        /// </summary>
        private string _user;

        public override AdapterFamily Family { get { return AdapterFamily.N40Plus; } }

        /// <summary>
        /// The model argument is ignored, so every model gets the same 17 feature flags and preset
        /// slots 1 to 10.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model) {
            CapabilitySet capabilities = new CapabilitySet();
            capabilities.PresetMinimum = 1;
            capabilities.PresetMaximum = 10;
            string[] features = new string[] { "NdiAppliance", "Encode", "Decode", "ModeSwitch", "NDIHB", "HDMIInput", "HDMIOutput", "Preset", "Source", "Discovery", "DiscoveryServer", "Output", "PTZ", "Tally", "NetworkRead", "Reboot", "DeferredReadback" };
            for (int i = 0; i < features.Length; i++) capabilities.Set(features[i], true);
            return capabilities;
        }

        /// <summary>
        /// Encodes args as a query string, e.g. {"id":3} gives path?id=3; each key and value is
        /// percent-escaped, and non-string values use their JSON text.
        /// </summary>
        private ApiRequest Read(string path, AuthContext auth, JsonValue args) {
            if (args != null && args.ObjectValue.Count > 0) {
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<string, JsonValue> item in args.ObjectValue) pairs.Add(Uri.EscapeDataString(item.Key) + "=" + Uri.EscapeDataString(item.Value.AsString(item.Value.ToString())));
                path = path + "?" + string.Join("&", pairs.ToArray());
            }
            ApiRequest r = Get(path, null, null);
            Cookie(r, auth);
            return r;
        }

        /// <summary>
        /// Sends body as the POST payload rather than as query parameters, with the same cookie
        /// handling as Read.
        /// </summary>
        private ApiRequest Write(string path, JsonValue body, AuthContext auth) {
            ApiRequest r = Post(path, body, null, null);
            Cookie(r, auth);
            return r;
        }

        /// <summary>
        /// The header is only added once a token exists, so the login request itself goes out
        /// without a cookie.
        /// </summary>
        private void Cookie(ApiRequest r, AuthContext auth) {
            // Cookie format is user=<username>; token=<token>.
            if (auth != null && !string.IsNullOrEmpty(auth.Token)) r.Headers["Cookie"] = "user=" + Uri.EscapeDataString(_user ?? "") + "; token=" + auth.Token;
        }

        /// <summary>
        /// Copies only the listed fields that are present and not null, so unknown or null
        /// arguments never reach the device.
        /// </summary>
        private static JsonValue Pick(JsonValue args, params string[] fields) {
            JsonValue result = JsonValue.Object();
            foreach (string field in fields) if (args.Get(field).Kind != JsonKind.Null) result.Set(field, args.Get(field));
            return result;
        }

        /// <summary>
        /// Absent keys pass, so presence is left to RequiredInt; a present value must be a whole
        /// number within min..max inclusive, so 2.5 or "3" is rejected.
        /// </summary>
        private static void Range(JsonValue args, string key, int min, int max) {
            JsonValue v = args.Get(key);
            if (v.Kind == JsonKind.Null) return;
            if (v.Kind != JsonKind.Number || v.NumberValue != Math.Truncate(v.NumberValue) || v.NumberValue < min || v.NumberValue > max) throw new ArgumentException(key + " is out of range.");
        }

        /// <summary>
        /// An absent key passes; otherwise the value's string form must exactly match one of the
        /// choices, case-sensitively.
        /// </summary>
        private static void Choice(JsonValue args, string key, params string[] choices) {
            if (args.Get(key).Kind != JsonKind.Null && Array.IndexOf(choices, args.Get(key).AsString("")) < 0) throw new ArgumentException("Invalid " + key);
        }

        /// <summary>
        /// Rejects a payload that Pick left empty, so a write never goes out with nothing to
        /// change.
        /// </summary>
        private static void NonEmpty(JsonValue payload) {
            if (payload.ObjectValue.Count == 0) throw new ArgumentException("No supported fields supplied.");
        }

        /// <summary>
        /// Allows at most 255 characters and no ASCII control characters (0x00 to 0x1F); a value
        /// that yields no string is rejected.
        /// </summary>
        private static void Text(JsonValue args, string key) {
            if (args.Get(key).Kind == JsonKind.Null) return;
            string text = args.Get(key).AsString(null);
            if (text == null || text.Length > 255 || Regex.IsMatch(text, @"[\x00-\x1f]")) throw new ArgumentException("Invalid " + key);
        }

        /// <summary>
        /// Checks the mode cached in LastState rather than asking the device, so a GetWorkMode read
        /// must have filled LastState first or the call fails.
        /// </summary>
        private void Mode(bool encode) {
            if (LastState == null || LastState.Mode != (encode ? WorkMode.Encode : WorkMode.Decode)) throw new ArgumentException(encode ? "Encoder mode required; refresh state." : "Decoder mode required; refresh state.");
        }

        /// <summary>
        /// Arguments are checked before any request is built, so invalid input throws
        /// ArgumentException and nothing is sent.
        /// </summary>
        public override ApiRequest Build(DeviceOperation op, JsonValue arguments, AuthContext auth) {
            JsonValue args = arguments ?? JsonValue.Object();
            switch (op) {
                // The credentials go in the query string of a GET, and the username is stored for
                // the cookie before the token exists.
                case DeviceOperation.Authenticate: _user = RequiredString(args, "username"); return Read("/api/users/login.json", null, JsonValue.Object().Set("user", JsonValue.From(_user)).Set("password", Arg(args, "password")));
                case DeviceOperation.GetDeviceInfo: case DeviceOperation.GetHostname: case DeviceOperation.GetNdiHbConfig: return Read("/api/device/get.json", auth, null);
                case DeviceOperation.GetFirmware: return Read("/api/firmware/get.json", auth, null);
                case DeviceOperation.GetWorkMode: case DeviceOperation.GetModeReady: return Read("/api/mode/get.json", auth, null);
                // Choice runs first, so a present but wrong mode fails as invalid, and only then
                // is a missing mode rejected.
                case DeviceOperation.SetWorkMode: Choice(args, "mode", "encoder", "decoder"); RequiredString(args, "mode"); return Read("/api/mode/switch.json", auth, Pick(args, "mode"));
                case DeviceOperation.GetEncoderStatus: case DeviceOperation.GetEncoderCapture: case DeviceOperation.GetNdiHbStatus: Mode(true); return Read("/api/device/status.json", auth, null);
                // These three operations share one payload and the same modify endpoint, so any of
                // them can carry any listed device field.
                case DeviceOperation.ConfigureEncoder: case DeviceOperation.SetNdiHbConfig: case DeviceOperation.SetHostname: {
                    JsonValue p = Pick(args, "device_name", "device_group", "channel_name", "quality", "ndi_connection", "netprefix", "netmask", "ttl");
                    // A "name" argument is written after Pick, so it overrides any device_name
                    // also supplied.
                    if (args.Get("name").Kind != JsonKind.Null) p.Set("device_name", args.Get("name"));
                    NonEmpty(p); Range(p, "quality", 75, 200); Range(p, "ttl", 1, 255);
                    Choice(p, "ndi_connection", "auto", "single_tcp", "multi_tcp", "rudp", "unicast", "multicast");
                    foreach (string text in new string[] { "device_name", "device_group", "channel_name", "netprefix", "netmask" }) Text(p, text);
                    // Quality is an encoder setting, so it alone needs encoder mode; naming and
                    // network fields work in either mode.
                    if (p.Get("quality").Kind != JsonKind.Null) Mode(true);
                    // Multicast needs the network prefix, netmask and ttl all supplied; other
                    // connection types leave them optional.
                    if (p.Get("ndi_connection").AsString("") == "multicast") { RequiredString(p, "netprefix"); RequiredString(p, "netmask"); if (p.Get("ttl").Kind == JsonKind.Null) throw new ArgumentException("Multicast ttl required."); }
                    return Read("/api/device/modify.json", auth, p);
                }
                case DeviceOperation.GetInputAudio: return Read("/api/audio/get.json", auth, null);
                case DeviceOperation.SetInputAudio: {
                    Mode(true);
                    JsonValue p = Pick(args, "volume", "channels", "signal", "level"); NonEmpty(p); Range(p, "volume", 1, 200); Range(p, "channels", 0, 16);
                    // An absent channels value reads as 0 and passes; with Range above, the
                    // allowed values are 0, 2, 4, … 16.
                    if (p.Get("channels").AsInt(0) % 2 != 0) throw new ArgumentException("channels must be even.");
                    Choice(p, "signal", "hdmi", "linein"); Choice(p, "level", "smpte", "ebu"); return Write("/api/audio/modify.json", p, auth);
                }
                case DeviceOperation.GetDecoderStatus: Mode(false); return Read("/api/decoderMode/current/get.json", auth, null);
                case DeviceOperation.GetPresets: Mode(false); return Read("/api/decoderMode/preset/get.json", auth, null);
                case DeviceOperation.GetSources: case DeviceOperation.DiscoverSources: Mode(false); return Read("/api/decoderMode/scan/scan.json", auth, null);
                // The slot must also exist in LastState.Presets, which Preflight arranges to
                // refresh with GetPresets before a recall.
                case DeviceOperation.RecallPreset: Mode(false); Range(args, "id", 1, 10); RequiredInt(args, "id"); {
                    bool found = false; foreach (PresetInfo item in LastState.Presets) if (item.Id == args.Get("id").AsInt(-1)) found = true;
                    if (!found) throw new ArgumentException("Refresh the preset list and select an existing slot.");
                }
                return Read("/api/decoderMode/current/add.json", auth, Pick(args, "id"));
                // Saving allows positions 1 to 9 only, while recall accepts 10, the slot
                // ReplacePresets names "Blank".
                case DeviceOperation.SavePreset: Mode(false); Range(args, "position", 1, 9); RequiredInt(args, "position"); RequiredString(args, "name"); RequiredString(args, "url"); {
                    // A missing group defaults to "public".
                    JsonValue p = Pick(args, "position", "name", "url", "group"); if (p.Get("group").Kind == JsonKind.Null) p.Set("group", JsonValue.From("public"));
                    return Read("/api/decoderMode/preset/add.json", auth, p);
                }
                case DeviceOperation.DeletePreset: Mode(false); Range(args, "id", 1, 9); RequiredInt(args, "id"); return Read("/api/decoderMode/preset/remove.json", auth, Pick(args, "id"));
                case DeviceOperation.SelectSource: Mode(false); RequiredString(args, "name"); RequiredString(args, "url"); {
                    JsonValue p = Pick(args, "name", "url", "group"); if (p.Get("group").Kind == JsonKind.Null) p.Set("group", JsonValue.From("public"));
                    return Read("/api/decoderMode/current/addSpec.json", auth, p);
                }
                case DeviceOperation.GetOutputs: case DeviceOperation.GetOutputAudio: case DeviceOperation.GetOutputSummary: return Read("/api/decoderMode/output/get.json", auth, null);
                case DeviceOperation.SetOutput: case DeviceOperation.SetOutputResolution: case DeviceOperation.SetOutputAudio: {
                    // All three output operations post the same combined payload, so one call can
                    // change video and audio together.
                    Mode(false); JsonValue p = Pick(args, "resolution", "frame_rate", "colorspace", "level", "sample_rate", "channels", "hdmi_mode", "mapping"); NonEmpty(p);
                    Choice(p, "resolution", "auto", "1280x720", "1920x1080", "3840x2160"); Choice(p, "colorspace", "auto"); Choice(p, "level", "smpte", "ebu"); Choice(p, "hdmi_mode", "hdmi", "dvi");
                    // Range allows 0 to 2 and the next check removes 1, leaving 0 or 2 channels.
                    Range(p, "channels", 0, 2); if (p.Get("channels").AsInt(0) == 1) throw new ArgumentException("Output channels must be auto or stereo.");
                    if (p.Get("sample_rate").Kind != JsonKind.Null && p.Get("sample_rate").AsInt(0) != 48000) throw new ArgumentException("48000 Hz required.");
                    // The frame rate must equal a list entry exactly as a double, so 29.97 passes
                    // but 29.970001 does not.
                    if (p.Get("frame_rate").Kind != JsonKind.Null && Array.IndexOf(new double[] { 0, 24, 25, 29.97, 30, 50, 59.94, 60 }, p.Get("frame_rate").NumberValue) < 0) throw new ArgumentException("Invalid frame rate.");
                    // Each mapping entry must be an object with an integer output_channel of 1 to
                    // 8 and source_channel of 1 to 16.
                    if (p.Get("mapping").Kind != JsonKind.Null) { if (p.Get("mapping").Kind != JsonKind.Array) throw new ArgumentException("mapping array required."); foreach (JsonValue map in p.Get("mapping").ArrayValue) { Range(map, "output_channel", 1, 8); Range(map, "source_channel", 1, 16); RequiredInt(map, "output_channel"); RequiredInt(map, "source_channel"); } }
                    return Write("/api/decoderMode/output/modify.json", p, auth);
                }
                case DeviceOperation.SetOutputGain: Mode(false); Range(args, "audio_gain", -40, 24); RequiredInt(args, "audio_gain"); return Read("/api/decoderMode/output/setAudioGain.json", auth, Pick(args, "audio_gain"));
                case DeviceOperation.GetTally: return Read("/api/tally/get.json", auth, null);
                case DeviceOperation.SetTally: { JsonValue p = Pick(args, "pgm", "pvw"); NonEmpty(p); Range(p, "pgm", 0, 1); Range(p, "pvw", 0, 1); return Write("/api/tally/set.json", p, auth); }
                case DeviceOperation.GetDiscoveryServer: return Read("/api/device/get_discovery_server.json", auth, null);
                // Each server entry must carry a string ip; enable must be a JSON boolean, not a
                // number or string.
                case DeviceOperation.SetDiscoveryServer: if (args.Get("enable").Kind != JsonKind.Boolean || args.Get("servers").Kind != JsonKind.Array) throw new ArgumentException("enable and servers required."); foreach (JsonValue item in args.Get("servers").ArrayValue) RequiredString(item, "ip"); return Write("/api/device/set_discovery_server.json", Pick(args, "enable", "servers"), auth);
                case DeviceOperation.GetNetwork: return Read("/api/network/get.json", auth, null);
                case DeviceOperation.GetManualTargets: return Read("/api/decoderMode/scan/getManualIps.json", auth, null);
                case DeviceOperation.SetManualTargets: Mode(false); if (args.Get("ip").Kind != JsonKind.Array || args.Get("group_name").Kind != JsonKind.Array) throw new ArgumentException("ip and group_name arrays required."); return Write("/api/decoderMode/scan/addManualIp.json", Pick(args, "ip", "group_name"), auth);
                // The colour must be a # followed by exactly six hex digits, e.g. #00FF00.
                case DeviceOperation.SetBlankColor: Mode(false); if (!Regex.IsMatch(RequiredString(args, "BlankColor"), @"^#[0-9a-fA-F]{6}$")) throw new ArgumentException("Use #RRGGBB."); return Write("/api/decoderMode/blank/modify.json", Pick(args, "BlankColor"), auth);
                case DeviceOperation.SetSmooth: Mode(false); Range(args, "smooth", 0, 10000); RequiredInt(args, "smooth"); return Read("/api/decoderMode/switch/modifySettings.json", auth, Pick(args, "smooth"));
                case DeviceOperation.GetPtz: return Read("/api/ptz/get.json", auth, null);
                // The action comes from "action", then "Action", then defaults to stop-all. Preset
                // actions need a slot id 1 to 16; every other action sends a speed, 0 when absent,
                // and 0 to 100 when given.
                case DeviceOperation.PtzControl: Mode(false); { JsonValue p = JsonValue.Object().Set("Action", JsonValue.From(args.Get("action").AsString(args.Get("Action").AsString("stop-all")))); Choice(p, "Action", "right-up", "up", "left-up", "left", "right", "down", "left-down", "right-down", "home", "zoom-in", "zoom-out", "forcus-near", "forcus-far", "focus-auto", "stop-all", "load-preset", "save-preset"); if (p.Get("Action").AsString("").EndsWith("preset")) { Range(args, "id", 1, 16); RequiredInt(args, "id"); p.Set("id", args.Get("id")); } else { Range(args, "speed", 0, 100); p.Set("speed", JsonValue.From(args.Get("speed").AsInt(0))); } return Read("/api/decoderMode/ptz/ptzControl.json", auth, p); }
                // Both operations need confirmed set to true; a missing or false flag throws
                // before any request.
                case DeviceOperation.Reboot: case DeviceOperation.RestartCodec: if (!args.Get("confirmed").AsBoolean(false)) throw new ArgumentException("Explicit confirmation required."); return Read(op == DeviceOperation.Reboot ? "/api/sys/reboot.json" : "/api/sys/reset.json", auth, null);
                default: throw new NotSupportedException(op.ToString());
            }
        }

        /// <summary>
        /// A non-2xx status fails at once without reading the body. On "ok" the data member is
        /// returned, or the whole root when there is none.
        /// </summary>
        protected override AdapterResult ParseEnvelope(JsonValue root, int status) {
            if (status < 200 || status >= 300) return Failure(CanonicalError.ApiError, "HTTP " + status);
            string result = root.Get("result").AsString("");
            if (result == "ok") return Success(root.Get("data").Kind == JsonKind.Null ? root : root.Get("data"));
            string msg = root.Get("msg").AsString("");
            // A rejection counts as an authentication failure when result is auth-failed or msg
            // contains token, password or auth in any case, e.g. "Token expired".
            bool auth = result == "auth-failed" || msg.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0;
            return Failure(auth ? CanonicalError.AuthenticationFailed : CanonicalError.ApiError, auth ? "Authentication rejected." : "Device rejected API request.");
        }

        /// <summary>
        /// The token must be non-empty and use only letters, digits and . _ ~ -, which matters
        /// because Cookie inserts it unescaped.
        /// </summary>
        protected override void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result) {
            string token = data.Get("token").AsString("");
            if (!Regex.IsMatch(token, @"^[A-Za-z0-9._~-]+$")) { result.Success = false; result.Error = CanonicalError.ParseError; result.Message = "Invalid login response."; return; }
            auth.Token = token;
        }

        /// <summary>
        /// Manufacturer and model are fixed strings; the hostname is kept unchanged when the reply
        /// has no device_name.
        /// </summary>
        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i) { i.Manufacturer = "Torsaren"; i.Model = "N40 Plus"; i.Hostname = d.Get("device_name").AsString(i.Hostname); }

        protected override void ApplyFirmware(JsonValue d, DeviceInfo i) { i.Firmware = d.Get("softwareVersion").AsString(""); i.HardwareVersion = d.Get("hardwareVersion").AsString(""); i.NdiSdkVersion = d.Get("ndiVersion").AsString(""); }

        /// <summary>
        /// Any mode string other than encoder or decoder, including a missing one, maps to Unknown.
        /// </summary>
        protected override WorkMode ReadMode(JsonValue d) {
            string mode = d.Get("mode").AsString("");
            return mode == "encoder" ? WorkMode.Encode : mode == "decoder" ? WorkMode.Decode : WorkMode.Unknown;
        }

        /// <summary>
        /// Only ids 1 to 10 are kept. Slot 10 is always named "Blank", and CurrentReported tells a
        /// reported false apart from a missing current flag.
        /// </summary>
        protected override void ReplacePresets(JsonValue d, IList<PresetInfo> list) {
            list.Clear(); foreach (JsonValue item in d.ArrayValue) { int id = item.Get("id").AsInt(-1); if (id >= 1 && id <= 10) list.Add(new PresetInfo { Id = id, Name = id == 10 ? "Blank" : item.Get("name").AsString(""), SourceId = item.Get("url").AsString(""), Current = item.Get("current").AsBoolean(false), CurrentReported = item.Get("current").Kind == JsonKind.Boolean, Status = item.Get("online").AsString("") }); }
        }

        /// <summary>
        /// The device is modelled as a single HDMI output, enabled only when enable reads as 1; the
        /// actual resolution is left empty.
        /// </summary>
        protected override void ReplaceOutputs(JsonValue d, IList<OutputInfo> list) {
            list.Clear(); list.Add(new OutputInfo { Id = "HDMI", Type = "HDMI", ConfiguredResolution = d.Get("resolution").AsString(""), ActualResolution = "", Enabled = d.Get("enable").AsInt(0) == 1 });
        }

        /// <summary>
        /// The base state update runs first; the extra steps here run only on success.
        /// </summary>
        public override void Apply(DeviceOperation op, AdapterResult result, CanonicalState state) {
            base.Apply(op, result, state);
            if (!result.Success) return;
            // Encoder status marks high-bandwidth NDI active and NDI HX inactive whatever the
            // reply says.
            if (op == DeviceOperation.GetEncoderStatus) { state.Device.SerialNumber = result.Data.Get("serial_number").AsString(state.Device.SerialNumber); state.Encoder.NdiHighBandwidthActive = true; state.Encoder.NdiHxActive = false; }
            if (op == DeviceOperation.GetHostname) state.Device.Hostname = result.Data.Get("device_name").AsString(state.Device.Hostname);
            // Each successful reply is also stored, redacted, under a key made from the
            // operation's numeric value, e.g. value 7 gives "n40_7".
            state.Qsys.Set("n40_" + ((int)op), JsonRedactor.Redact(result.Data));
        }

        /// <summary>
        /// Only RecallPreset needs a read first; the preset list it fetches feeds the slot check in
        /// Build.
        /// </summary>
        public static DeviceOperation? Preflight(DeviceOperation op) { return op == DeviceOperation.RecallPreset ? (DeviceOperation?)DeviceOperation.GetPresets : null; }

        /// <summary>
        /// Names the read whose reply Verify compares with a write's arguments; null means the
        /// change is not read back.
        /// </summary>
        public static DeviceOperation? Verification(DeviceOperation op) {
            switch (op) {
                case DeviceOperation.SetWorkMode: return DeviceOperation.GetWorkMode;
                case DeviceOperation.ConfigureEncoder: case DeviceOperation.SetNdiHbConfig: case DeviceOperation.SetHostname: return DeviceOperation.GetDeviceInfo;
                case DeviceOperation.SetInputAudio: return DeviceOperation.GetInputAudio;
                case DeviceOperation.SavePreset: case DeviceOperation.RecallPreset: case DeviceOperation.DeletePreset: case DeviceOperation.SetBlankColor: return DeviceOperation.GetPresets;
                case DeviceOperation.SelectSource: return DeviceOperation.GetDecoderStatus;
                case DeviceOperation.SetOutput: case DeviceOperation.SetOutputResolution: case DeviceOperation.SetOutputAudio: return DeviceOperation.GetOutputs;
                case DeviceOperation.SetDiscoveryServer: return DeviceOperation.GetDiscoveryServer;
                case DeviceOperation.SetTally: return DeviceOperation.GetTally;
                default: return null;
            }
        }

        /// <summary>
        /// Missing ids default to -1 on the device side and -2 on the request side, and missing
        /// request strings default to "?", so absent values never match each other.
        /// </summary>
        public static bool Verify(DeviceOperation op, JsonValue requested, JsonValue data) {
            // A recall is confirmed only when the requested slot is reported as current.
            if (op == DeviceOperation.RecallPreset) { foreach (JsonValue item in data.ArrayValue) if (item.Get("id").AsInt(-1) == requested.Get("id").AsInt(-2) && item.Get("current").AsBoolean(false)) return true; return false; }
            // A delete is confirmed when the slot's url is empty, or when the slot is no longer
            // listed at all.
            if (op == DeviceOperation.DeletePreset) { foreach (JsonValue item in data.ArrayValue) if (item.Get("id").AsInt(-1) == requested.Get("id").AsInt(-2)) return item.Get("url").AsString("") == ""; return true; }
            // A save needs the slot at the requested position to report both the same url and the
            // same name.
            if (op == DeviceOperation.SavePreset) { foreach (JsonValue item in data.ArrayValue) if (item.Get("id").AsInt(-1) == requested.Get("position").AsInt(-2)) return item.Get("url").AsString("") == requested.Get("url").AsString("?") && item.Get("name").AsString("") == requested.Get("name").AsString("?"); return false; }
            // The blank colour is read from slot 10 and compared without case, so #00ff00 matches
            // #00FF00.
            if (op == DeviceOperation.SetBlankColor) { foreach (JsonValue item in data.ArrayValue) if (item.Get("id").AsInt(-1) == 10) return string.Equals(item.Get("BlankColor").AsString(""), requested.Get("BlankColor").AsString("?"), StringComparison.OrdinalIgnoreCase); return false; }
            if (op == DeviceOperation.SelectSource) return data.Get("url").AsString("") == requested.Get("url").AsString("?") && data.Get("name").AsString("") == requested.Get("name").AsString("?");
            // Round-tripping through text gives a separate copy, so the renames below do not
            // change the caller's requested object.
            JsonValue expected = JsonValue.Parse(requested.ToString());
            // For a hostname change only device_name is compared, taken from name when given.
            if (op == DeviceOperation.SetHostname) expected = JsonValue.Object().Set("device_name", requested.Get("name").Kind != JsonKind.Null ? requested.Get("name") : requested.Get("device_name"));
            // The other device settings also send "name" as device_name, so it is expected there.
            else if ((op == DeviceOperation.ConfigureEncoder || op == DeviceOperation.SetNdiHbConfig) && requested.Get("name").Kind != JsonKind.Null) { expected = JsonValue.Object(); foreach (KeyValuePair<string, JsonValue> member in requested.ObjectValue) if (member.Key != "device_name") expected.Set(member.Key == "name" ? "device_name" : member.Key, member.Value); }
            // An empty expected object fails verification instead of passing with nothing
            // compared.
            return expected.ObjectValue.Count > 0 && QsysOperations.Contains(data, expected);
        }
    }
}
