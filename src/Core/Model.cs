/*
 * Holds the shared model: operation and error codes, the request and reply types passed between
 * session, adapter and transport, the transport and clock contracts, and the state a session
 * keeps. CanonicalState groups the per-area records. Snapshot copies each record, so a published
 * state is unaffected by later edits to the working one. The areas that each record covers are
 * what the adapter reads and writes, and the enum numbers are the values that reach the control
 * program.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.N40Plus.Core {
    /// <summary>
    /// Every operation the bridge and the adapters name. The numbers travel to the control
    /// program as ushort and name the raw "n40_" sections, so new names go at the end.
    /// </summary>
    public enum DeviceOperation {
        /// <summary>
        /// Numbering starts at 1, so 0 names no operation; the rest follow in order, with
        /// GetDeviceInfo as 2 and GetFirmware as 3. Names starting with "Get" are what RefreshQsys
        /// requests.
        /// </summary>
        Authenticate = 1, GetDeviceInfo, GetFirmware, GetWorkMode, GetModeReady, SetWorkMode, SetMode, GetHostname, SetHostname, SetChannelName,
        GetNdiHbConfig, SetNdiHbConfig, SetNdiIdentity, SetNdiHXIdentity, SetNdiQuality, GetNdiHbStatus, GetEncoderStatus, GetEncoderCapture, ConfigureEncoder, SetEncodingMode,
        SetEncoderAudio, SetInputSource, GetInputAudio, SetInputAudio, SetInputAudioSource, GetDecoderStatus, GetPresets, RecallPreset, SavePreset, SaveSource,
        DeletePreset, ClearWindow, GetSources, DiscoverSources, SelectSource, GetOutputs, GetOutputAudio, GetOutputSummary, SetOutput, SetOutputResolution,
        SetOutputAudio, SetOutputGain, SetOutputFourK, GetTally, SetTally, GetDiscoveryServer, SetDiscoveryServer, GetNetwork, GetManualTargets, SetManualTargets,
        SetBlankColor, SetBlank, SetSmooth, GetPtz, PtzControl, PtzAction, Reboot, RestartCodec, SetStream, SetN60VideoEncoder,
        SetN60HXVideoEncoder, SetN60NetEncoder, SetMultiviewActiveOutput, SetOutputPosPreview, SetOutputPosLayout, ClearOutputPos, AddPreview, RemovePreview, RefreshRecordStatus, RecordStorage,
        RecordStart, RecordStop, RecordStartChannel, RecordStopChannel, RenameRecordChannel
    }

    /// <summary>Timeout, TlsFailure, TransportFailure and VerificationFailed are reported by the session.</summary>
    public enum CanonicalError { None, InvalidParameter, Unsupported, Offline, ApiError, ParseError, AuthenticationFailed, SessionConflict, Timeout, TlsFailure, TransportFailure, VerificationFailed }
    public enum AdapterFamily { Auto, N40Plus, N5N6, N50N60, U4 }
    public enum WorkMode { Unknown, Encode, Decode }
    public enum ConnectionPhase { Disconnected, Connecting, Online, AuthFailed, Failed }
    /// <summary>
    /// Normal is 0, the default value of this enum.
    /// </summary>
    public enum QueuePriority { Normal, High }

    public sealed class CapabilitySet {
        /// <summary>
        /// Supports is false for a null feature, for a feature that was never set, and for one set
        /// to false.
        /// </summary>
        private readonly Dictionary<string, bool> _features = new Dictionary<string, bool>();
        public int PresetMinimum { get; set; }
        public int PresetMaximum { get; set; }
        public void Set(string feature, bool supported) { _features[feature] = supported; }
        public bool Supports(string feature) { bool supported; return feature != null && _features.TryGetValue(feature, out supported) && supported; }
    }

    public sealed class ApiRequest {
        /// <summary>
        /// Requests default to GET with an empty header set; Path and Body start as null.
        /// </summary>
        public ApiRequest() { Method = "GET"; Headers = new Dictionary<string, string>(); }
        public string Method { get; set; }
        public string Path { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> Headers { get; private set; }
    }

    /// <summary>
    /// A new one is created on each Connect, so a token lasts for a single connection.
    /// </summary>
    public sealed class AuthContext { public string Token { get; set; } }

    public sealed class AdapterResult {
        /// <summary>
        /// Data starts as a Null value, not a null reference. Success starts false and Error starts
        /// as None, so a default result is a failure with no error code.
        /// </summary>
        public AdapterResult() { Data = JsonValue.Null(); Message = ""; }
        public bool Success { get; set; }
        public CanonicalError Error { get; set; }
        public string Message { get; set; }
        public JsonValue Data { get; set; }
    }

    public sealed class TransportResponse {
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public string ErrorMessage { get; set; }
        public bool TimedOut { get; set; }
        public bool TlsFailure { get; set; }
    }

    public delegate void TransportCallback(TransportResponse response);
    public delegate void RealtimeMessageHandler(string text);
    public delegate void RealtimeStatusHandler(bool connected, string status);
    /// <summary>
    /// The session calls this once per Connect and disposes the transport it replaces.
    /// </summary>
    public delegate ITransport TransportFactory();

    public interface ITransport : IDisposable {
        void Configure(string endpoint, bool useHttps, bool allowSelfSigned);
        void Send(ApiRequest request, TransportCallback callback);
        void Abort();
    }

    /// <summary>
    /// A transport may lack this interface; the session then skips the feed.
    /// </summary>
    public interface IRealtimeTransport {
        void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status);
        void StopRealtime();
    }

    /// <summary>Milliseconds on a clock that only moves forward; freshness is measured on it.</summary>
    public interface IClock { long Milliseconds { get; } }

    public sealed class SystemClock : IClock {
        private readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Adding 1 means a reading is never 0, the value the session uses for "no feed message
        /// yet".
        /// </summary>
        public long Milliseconds { get { return _watch.ElapsedMilliseconds + 1; } }
    }

    public sealed class DeviceInfo {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Hostname { get; set; }
        public string Firmware { get; set; }
        public string HardwareVersion { get; set; }
        public string NdiSdkVersion { get; set; }
        public string SerialNumber { get; set; }
        /// <summary>
        /// A shallow copy is enough here because every member is a string.
        /// </summary>
        internal DeviceInfo Copy() { return (DeviceInfo)MemberwiseClone(); }
    }

    /// <summary>
    /// PresetInfo and OutputInfo have no Copy; snapshots copy the lists but share these objects.
    /// </summary>
    public sealed class PresetInfo {
        public int Id { get; set; }
        public string Name { get; set; }
        public string SourceId { get; set; }
        public bool Current { get; set; }
        public bool CurrentReported { get; set; }
        public string Status { get; set; }
    }

    public sealed class OutputInfo {
        public string Id { get; set; }
        public string Type { get; set; }
        public string ConfiguredResolution { get; set; }
        public string ActualResolution { get; set; }
        public bool Enabled { get; set; }
        public bool Connected { get; set; }
    }

    public sealed class EncoderState {
        public bool InputSignal { get; set; }
        public string InputSource { get; set; }
        public string SourceResolution { get; set; }
        public string FrameRate { get; set; }
        public string Codec { get; set; }
        public double Bitrate { get; set; }
        public bool NdiHighBandwidthActive { get; set; }
        public bool NdiHxActive { get; set; }
        public double Connections { get; set; }
        public string Status { get; set; }
        internal EncoderState Copy() { return (EncoderState)MemberwiseClone(); }
    }

    public sealed class DecoderState {
        public string SourceId { get; set; }
        public string SourceName { get; set; }
        public string SourceUrl { get; set; }
        public bool Online { get; set; }
        public string SourceType { get; set; }
        public string Resolution { get; set; }
        public string FrameRate { get; set; }
        public string Codec { get; set; }
        public double Bitrate { get; set; }
        public double AudioSampling { get; set; }
        public double AudioChannels { get; set; }
        public string Status { get; set; }
        public string Warning { get; set; }
        internal DecoderState Copy() { return (DecoderState)MemberwiseClone(); }
    }

    public sealed class TallyState {
        public bool Program { get; set; }
        public bool Preview { get; set; }
        internal TallyState Copy() { return (TallyState)MemberwiseClone(); }
    }

    public sealed class RecordState {
        public bool Recording { get; set; }
        public bool StorageReady { get; set; }
        public double StorageFreeMegabytes { get; set; }
        public string Status { get; set; }
        internal RecordState Copy() { return (RecordState)MemberwiseClone(); }
    }

    public sealed class SystemState {
        public double CpuPercent { get; set; }
        public double MemoryPercent { get; set; }
        public double DiskPercent { get; set; }
        public double TemperatureCelsius { get; set; }
        public bool MaintenanceEnabled { get; set; }
        internal SystemState Copy() { return (SystemState)MemberwiseClone(); }
    }

    /// <summary>Recorder channels of another family; an N40 Plus session leaves it empty.</summary>
    public sealed class RecorderState {
        /// <summary>
        /// Mode starts at -1. The JSON members start as empty values, not null references.
        /// </summary>
        public RecorderState() { Mode = -1; Channels = JsonValue.Array(); Sources = JsonValue.Array(); Storage = JsonValue.Object(); }
        public bool StatusValid { get; set; }
        public bool ChannelsValid { get; set; }
        public bool StorageValid { get; set; }
        public bool Saving { get; set; }
        public int ChannelCount { get; set; }
        public int Mode { get; set; }
        public JsonValue Channels { get; set; }
        public JsonValue Sources { get; set; }
        public JsonValue Storage { get; set; }
        /// <summary>
        /// The copy is shallow, so the JSON values are shared between snapshots.
        /// </summary>
        internal RecorderState Copy() { return (RecorderState)MemberwiseClone(); }
    }

    /// <summary>Multiview lists of another family; an N40 Plus session leaves it empty.</summary>
    public sealed class MultiviewState {
        public MultiviewState() { Sources = JsonValue.Array(); Preview = JsonValue.Array(); Layouts = JsonValue.Array(); Canvases = JsonValue.Object(); }
        public JsonValue Sources { get; set; }
        public JsonValue Preview { get; set; }
        public JsonValue Layouts { get; set; }
        public JsonValue Canvases { get; set; }
        internal MultiviewState Copy() { return (MultiviewState)MemberwiseClone(); }
    }

    /// <summary>
    /// What a session knows of its device. Qsys holds raw sections by name (such as "n40_12"
    /// and "codecRuntime").
    /// </summary>
    public sealed class CanonicalState {
        public CanonicalState() {
            Device = new DeviceInfo(); Presets = new List<PresetInfo>(); Outputs = new List<OutputInfo>(); Capabilities = new CapabilitySet(); Encoder = new EncoderState(); Decoder = new DecoderState();
            Tally = new TallyState(); Record = new RecordState(); System = new SystemState(); Recorder = new RecorderState(); Multiview = new MultiviewState(); Qsys = JsonValue.Object(); ErrorMessage = ""; FourKOutputId = "";
        }
        public ConnectionPhase Connection { get; set; }
        public bool Authenticated { get; set; }
        public AdapterFamily Adapter { get; set; }
        public CanonicalError Error { get; set; }
        public string ErrorMessage { get; set; }
        public DeviceInfo Device { get; set; }
        public WorkMode Mode { get; set; }
        /// <summary>
        /// Changed increments this on every change to the working state.
        /// </summary>
        public long Revision { get; set; }
        public List<PresetInfo> Presets { get; set; }
        public List<OutputInfo> Outputs { get; set; }
        public CapabilitySet Capabilities { get; set; }
        public string FourKOutputId { get; set; }
        public EncoderState Encoder { get; set; }
        public DecoderState Decoder { get; set; }
        public TallyState Tally { get; set; }
        public RecordState Record { get; set; }
        public SystemState System { get; set; }
        public RecorderState Recorder { get; set; }
        public MultiviewState Multiview { get; set; }
        public JsonValue Qsys { get; set; }

        /// <summary>
        /// A copy that later changes to this state do not reach. Presets and outputs are rebuilt
        /// on each read, and Qsys sections are replaced rather than edited, so the lists and the
        /// top-level Qsys object are copied and their members shared.
        /// </summary>
        public CanonicalState Snapshot() {
            // MemberwiseClone copies the scalar fields, but Capabilities stays a shared reference
            // between a snapshot and its source.
            CanonicalState copy = (CanonicalState)MemberwiseClone();
            copy.Device = Device.Copy(); copy.Presets = new List<PresetInfo>(Presets); copy.Outputs = new List<OutputInfo>(Outputs); copy.Encoder = Encoder.Copy(); copy.Decoder = Decoder.Copy();
            copy.Tally = Tally.Copy(); copy.Record = Record.Copy(); copy.System = System.Copy(); copy.Recorder = Recorder.Copy(); copy.Multiview = Multiview.Copy();
            // A new top-level object holds the same section values, so replacing a section in one
            // state leaves the other unchanged.
            copy.Qsys = JsonValue.Object(); foreach (KeyValuePair<string, JsonValue> section in Qsys.ObjectValue) copy.Qsys.Set(section.Key, section.Value);
            return copy;
        }
    }
}
