using System;
using System.Collections.Generic;
using System.Globalization;

namespace Torsaren.N40Plus.Core {
    /// <summary>
    /// What every device adapter shares: request building helpers, the step from a transport
    /// response to an AdapterResult, and Apply, which maps a successful read into the state
    /// through the hooks an adapter overrides.
    /// </summary>
    public abstract class DeviceAdapterBase {
        /// <summary>The session's state, set before each Build.</summary>
        public CanonicalState LastState { get; set; }

        public abstract AdapterFamily Family { get; }
        public abstract CapabilitySet CreateCapabilities(string model);
        public abstract ApiRequest Build(DeviceOperation op, JsonValue arguments, AuthContext auth);
        protected abstract AdapterResult ParseEnvelope(JsonValue root, int status);
        protected virtual void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result) { }
        protected virtual void ApplyDeviceInfo(JsonValue d, DeviceInfo i) { }
        protected virtual void ApplyFirmware(JsonValue d, DeviceInfo i) { }
        protected virtual WorkMode ReadMode(JsonValue d) { return WorkMode.Unknown; }
        protected virtual void ReplacePresets(JsonValue d, IList<PresetInfo> list) { }
        protected virtual void ReplaceOutputs(JsonValue d, IList<OutputInfo> list) { }

        protected ApiRequest Get(string path, IDictionary<string, string> headers, string accept) {
            ApiRequest r = new ApiRequest { Method = "GET", Path = path };
            if (headers != null) foreach (KeyValuePair<string, string> h in headers) r.Headers[h.Key] = h.Value;
            if (accept != null) r.Headers["Accept"] = accept;
            return r;
        }

        /// <summary>The body goes out as JSON text, with application/json unless another type is given.</summary>
        protected ApiRequest Post(string path, JsonValue body, IDictionary<string, string> headers, string contentType) {
            ApiRequest r = Get(path, headers, null);
            r.Method = "POST"; r.Body = (body ?? JsonValue.Object()).ToString(); r.ContentType = contentType ?? "application/json";
            return r;
        }

        protected static JsonValue Arg(JsonValue args, string key) { return args == null ? JsonValue.Null() : args.Get(key); }

        protected static string RequiredString(JsonValue args, string key) {
            JsonValue v = Arg(args, key);
            if (v.Kind != JsonKind.String || v.AsString("").Length == 0) throw new ArgumentException(key + " is required.");
            return v.AsString("");
        }

        protected static int RequiredInt(JsonValue args, string key) {
            JsonValue v = Arg(args, key);
            if (v.Kind != JsonKind.Number || v.NumberValue != Math.Truncate(v.NumberValue) || v.NumberValue < int.MinValue || v.NumberValue > int.MaxValue) throw new ArgumentException(key + " must be a whole number.");
            return v.AsInt(0);
        }

        protected static AdapterResult Success(JsonValue data) { return new AdapterResult { Success = true, Error = CanonicalError.None, Data = data ?? JsonValue.Null() }; }
        protected static AdapterResult Failure(CanonicalError error, string message) { return new AdapterResult { Success = false, Error = error, Message = message ?? "" }; }

        /// <summary>
        /// Transport failures map to their error; a body that is not JSON is a ParseError (with a
        /// non-2xx status the envelope still reports the status); then the envelope, and for
        /// Authenticate the login reply.
        /// </summary>
        public AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth) {
            if (response == null) return Failure(CanonicalError.TransportFailure, "No response.");
            if (response.TimedOut) return Failure(CanonicalError.Timeout, "Request timed out.");
            if (response.TlsFailure) return Failure(CanonicalError.TlsFailure, "TLS connection failed.");
            if (!string.IsNullOrEmpty(response.ErrorMessage) || response.StatusCode == 0) return Failure(CanonicalError.TransportFailure, string.IsNullOrEmpty(response.ErrorMessage) ? "No response." : response.ErrorMessage);
            JsonValue root;
            try { root = JsonValue.Parse(response.Body ?? ""); } catch (FormatException) {
                if (response.StatusCode >= 200 && response.StatusCode < 300) return Failure(CanonicalError.ParseError, "Response is not JSON.");
                root = JsonValue.Null();
            }
            AdapterResult result = ParseEnvelope(root, response.StatusCode);
            if (result.Success && op == DeviceOperation.Authenticate) ParseAuthentication(result.Data, auth ?? new AuthContext(), result);
            return result;
        }

        public virtual void Apply(DeviceOperation op, AdapterResult result, CanonicalState state) {
            if (result == null || !result.Success || state == null) return;
            JsonValue d = result.Data;
            switch (op) {
                case DeviceOperation.GetDeviceInfo: ApplyDeviceInfo(d, state.Device); state.Adapter = Family; state.Capabilities = CreateCapabilities(state.Device.Model); break;
                case DeviceOperation.GetFirmware: ApplyFirmware(d, state.Device); break;
                case DeviceOperation.GetWorkMode: case DeviceOperation.GetModeReady: state.Mode = ReadMode(d); break;
                case DeviceOperation.GetPresets: ReplacePresets(d, state.Presets); break;
                case DeviceOperation.GetOutputs: ReplaceOutputs(d, state.Outputs); break;
                case DeviceOperation.GetTally: state.Tally.Program = Flag(d.Get("pgm")); state.Tally.Preview = Flag(d.Get("pvw")); break;
                case DeviceOperation.GetEncoderStatus: {
                    EncoderState e = state.Encoder;
                    e.InputSignal = Flag(d.Get("video_signal")); e.InputSource = d.Get("source").AsString(""); e.SourceResolution = d.Get("resolution").AsString(""); e.FrameRate = d.Get("frame_rate").AsString("");
                    e.Codec = d.Get("codec").AsString(""); e.Bitrate = Number(d.Get("bitrate")); e.Connections = Number(d.Get("connections")); e.Status = d.Get("status").AsString("");
                    break;
                }
                case DeviceOperation.GetDecoderStatus: {
                    DecoderState c = state.Decoder;
                    c.SourceId = d.Get("id").AsString(d.Get("url").AsString("")); c.SourceName = d.Get("name").AsString(""); c.SourceUrl = d.Get("url").AsString(""); c.Online = Flag(d.Get("online"));
                    c.SourceType = d.Get("protocol").AsString(""); c.Resolution = d.Get("resolution").AsString(""); c.FrameRate = d.Get("frame_rate").AsString(""); c.Codec = d.Get("codec").AsString("");
                    c.Bitrate = Number(d.Get("bitrate")); c.AudioSampling = Number(d.Get("audio_sampling")); c.AudioChannels = Number(d.Get("audio_channels")); c.Status = d.Get("status").AsString(""); c.Warning = d.Get("warning").AsString("");
                    break;
                }
            }
        }

        /// <summary>true, a non-zero number, or the text "1"/"true".</summary>
        internal static bool Flag(JsonValue v) { string text = v.AsString(""); return v.AsBoolean(false) || (v.Kind == JsonKind.Number && v.NumberValue != 0) || text == "1" || text == "true"; }

        protected static double Number(JsonValue v) {
            double number;
            return v.Kind == JsonKind.Number ? v.NumberValue : double.TryParse(v.AsString(""), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0;
        }
    }

    public static class QsysOperations {
        /// <summary>
        /// Every member of expected is in data with an equal value; nested objects are compared
        /// the same way, arrays element by element with the same length.
        /// </summary>
        public static bool Contains(JsonValue data, JsonValue expected) {
            if (data == null || expected == null) return false;
            if (expected.Kind == JsonKind.Object) {
                if (data.Kind != JsonKind.Object) return false;
                foreach (KeyValuePair<string, JsonValue> member in expected.ObjectValue) if (!Contains(data.Get(member.Key), member.Value)) return false;
                return true;
            }
            if (expected.Kind == JsonKind.Array) {
                if (data.Kind != JsonKind.Array || data.ArrayValue.Count != expected.ArrayValue.Count) return false;
                for (int i = 0; i < expected.ArrayValue.Count; i++) if (!Contains(data.ArrayValue[i], expected.ArrayValue[i])) return false;
                return true;
            }
            if (data.Kind != expected.Kind) return false;
            return expected.Kind == JsonKind.Number ? data.NumberValue == expected.NumberValue : data.AsString("") == expected.AsString("");
        }
    }

    public static class QsysProjection {
        /// <summary>A scalar of state.Qsys[section] as text; "" when absent or with no state.</summary>
        public static string ReadField(CanonicalState state, string section, string field) {
            if (state == null || state.Qsys == null) return "";
            JsonValue v = state.Qsys.Get(section).Get(field);
            return v.Kind == JsonKind.Object || v.Kind == JsonKind.Array ? "" : v.AsString("");
        }

        /// <summary>The current source of a decoder section.</summary>
        public static JsonValue DecoderSource(JsonValue section) { return section == null ? JsonValue.Null() : section.Get("current"); }

        /// <summary>The output window of a decoder section.</summary>
        public static JsonValue Window(JsonValue section) { return section == null ? JsonValue.Null() : section.Get("window"); }
    }

    /// <summary>Only the list lookup the multiview view uses; this product holds no adapter for that family.</summary>
    public static class D350Adapter {
        public static JsonValue Find(JsonValue list, string key, string value) {
            if (list != null) foreach (JsonValue item in list.ArrayValue) if (item.Get(key).AsString(null) == value) return item;
            return JsonValue.Null();
        }
    }

    /// <summary>Only the channel helpers the recorder view uses; this product holds no adapter for that family.</summary>
    public static class CubeR1Adapter {
        /// <summary>The channel whose zero-based position is index, or Null.</summary>
        public static JsonValue Channel(JsonValue channels, int index) {
            if (channels != null) foreach (JsonValue item in channels.ArrayValue) if (item.Get("position").AsInt(-1) == index) return item;
            return JsonValue.Null();
        }

        public static bool Bit(JsonValue value) { return value != null && DeviceAdapterBase.Flag(value); }
    }

    public static class RealtimeCodecProjection {
        private static readonly string[] Sections = { "video_encode", "audio_encode", "video_source", "audio_source" };

        /// <summary>
        /// False unless text is one whole JSON object; else the codec sections it holds, with the
        /// time it was received.
        /// </summary>
        public static bool TryNormalize(string text, long receivedAt, out JsonValue normalized) {
            normalized = null;
            JsonValue root;
            try { root = JsonValue.Parse(text); } catch (FormatException) { return false; }
            if (root.Kind != JsonKind.Object) return false;
            normalized = JsonValue.Object();
            foreach (string section in Sections) if (root.Get(section).Kind != JsonKind.Null) normalized.Set(section, root.Get(section));
            normalized.Set("received_at", JsonValue.From((double)receivedAt));
            return true;
        }
    }
}
