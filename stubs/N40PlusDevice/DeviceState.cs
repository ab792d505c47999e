// Stand-in for the N40 Plus NDI encoder/decoder (hardware this machine lacks); not the device itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace N40PlusDevice {
    /// <summary>A rejected request; Code becomes the reply's "result".</summary>
    internal sealed class DeviceError : Exception {
        public readonly string Code;
        public DeviceError(string code, string message) : base(message) { Code = code; }
        public DeviceError(string message) : this("error", message) { }
    }

    /// <summary>
    /// The device settings, one JSON object per section. Not thread-safe: DeviceServer calls it
    /// under its lock and copies what it returns before the lock is released.
    /// </summary>
    internal sealed class DeviceState {
        private const string Initial = """
            {
                "mode": {"mode":"encoder"},
                "device": {"device_name":"N40-Plus-01","device_group":"public","channel_name":"Channel 1","quality":100,"ndi_connection":"auto","netprefix":"239.255.0.0","netmask":"255.255.0.0","ttl":1,"serial_number":"N40P-000123"},
                "audio": {"volume":100,"channels":2,"signal":"hdmi","level":"smpte"},
                "current": {"name":"","url":"","group":"","protocol":"ndi","online":false,"resolution":"1920x1080","frame_rate":59.94,"codec":"NDI HB","bitrate":90,"audio_sampling":48000,"audio_channels":2,"status":"playing","warning":""},
                "output": {"resolution":"1920x1080","frame_rate":60,"colorspace":"auto","level":"smpte","sample_rate":48000,"channels":2,"hdmi_mode":"hdmi","mapping":[],"enable":1,"audio_gain":0},
                "tally": {"pgm":0,"pvw":0},
                "discovery": {"enable":false,"servers":[]},
                "manual": {"ip":[],"group_name":[]},
                "switch": {"smooth":0},
                "ptz": {"Action":"stop-all","speed":0},
                "firmware": {"softwareVersion":"2.1.0","hardwareVersion":"B","ndiVersion":"6.1"},
                "network": {"ip":"127.0.0.1","netmask":"255.0.0.0","gateway":"127.0.0.1","dhcp":false},
                "scan": [{"name":"STUDIO (CAM 1)","url":"ndi://studio/cam1","group":"public","ip":"127.0.0.1"},{"name":"STUDIO (CAM 2)","url":"ndi://studio/cam2","group":"public","ip":"127.0.0.1"},{"name":"GRAPHICS (OUT 1)","url":"ndi://graphics/out1","group":"public","ip":"127.0.0.1"}]
            }
            """;
        private static readonly string[] DeviceFields = { "device_name", "device_group", "channel_name", "quality", "ndi_connection", "netprefix", "netmask", "ttl" };

        private readonly JsonObject _s = JsonNode.Parse(Initial).AsObject();
        private readonly SortedDictionary<int, JsonObject> _presets = new SortedDictionary<int, JsonObject>();

        public DeviceState() {
            _presets[1] = Preset(1, "Camera 1", "ndi://cam-1", "public");
            _presets[2] = Preset(2, "Camera 2", "ndi://cam-2", "public");
            _presets[10] = new JsonObject { ["id"] = 10, ["name"] = "Blank", ["url"] = "", ["BlankColor"] = "#000000", ["current"] = false };
        }

        /// <summary>A stored section, e.g. "audio" or "output".</summary>
        public JsonNode Section(string name) { return _s[name]; }

        /// <summary>Copies every field of the body into the section.</summary>
        public JsonNode Merge(string name, JsonObject body) {
            foreach (KeyValuePair<string, JsonNode> kv in body) _s[name][kv.Key] = Copy(kv.Value);
            return _s[name];
        }

        /// <summary>Copies the given keys (at least one must be present) into the section.</summary>
        public JsonNode Store(string name, JsonObject args, params string[] keys) {
            bool any = false;
            foreach (string k in keys) if (args.ContainsKey(k)) { _s[name][k] = Copy(args[k]); any = true; }
            if (!any) throw new DeviceError("Expected one of: " + string.Join(", ", keys));
            return _s[name];
        }

        private static JsonObject Preset(int id, string name, string url, string group) {
            return new JsonObject { ["id"] = id, ["name"] = name, ["url"] = url, ["group"] = group, ["current"] = false, ["online"] = "online" };
        }

        private static JsonNode Copy(JsonNode n) { return n == null ? null : n.DeepClone(); }

        private static string Text(JsonObject a, string key, bool required) {
            string s = null;
            if (a[key] == null) { if (required) throw new DeviceError(key + " is required"); return null; }
            if (!(a[key] is JsonValue v) || !v.TryGetValue(out s)) throw new DeviceError(key + " must be text");
            return s;
        }

        private static bool Num(JsonNode n, out double d) {
            d = 0;
            return n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        private static int Int(JsonObject a, string key) {
            double d;
            if (a[key] == null) throw new DeviceError(key + " is required");
            if (!Num(a[key], out d) || d != Math.Floor(d) || Math.Abs(d) > int.MaxValue) throw new DeviceError(key + " must be a whole number");
            return (int)d;
        }

        private int Quality() { double d; return Num(_s["device"]["quality"], out d) ? (int)d : 100; }

        private int Channels() { double d; return Num(_s["audio"]["channels"], out d) ? (int)d : 2; }

        private bool Encoding() { return (string)_s["mode"]["mode"] == "encoder"; }

        public JsonNode SwitchMode(JsonObject a) {
            string mode = Text(a, "mode", true);
            if (mode != "encoder" && mode != "decoder") throw new DeviceError("mode must be encoder or decoder");
            return Store("mode", a, "mode");
        }

        /// <summary>Device fields are stored as one-element arrays, as the device reports them.</summary>
        public JsonNode ModifyDevice(JsonObject a) {
            bool any = false;
            foreach (string k in DeviceFields) if (a.ContainsKey(k)) { if (k == "quality" || k == "ttl") Int(a, k); else Text(a, k, true); any = true; }
            if (!any) throw new DeviceError("No supported fields supplied");
            foreach (string k in DeviceFields) if (a.ContainsKey(k)) _s["device"][k] = Copy(a[k]);
            return _s["device"];
        }

        public JsonNode EncoderStatus() {
            return new JsonObject {
                ["serial_number"] = Copy(_s["device"]["serial_number"]), ["video_signal"] = true, ["source"] = "hdmi", ["resolution"] = "1920x1080", ["frame_rate"] = "59.94",
                ["codec"] = "NDI HB", ["bitrate"] = 12 * Quality() / 10, ["connections"] = Encoding() ? 1 : 0, ["status"] = Encoding() ? "running" : "idle"
            };
        }

        public JsonNode Presets() {
            JsonArray list = new JsonArray();
            foreach (JsonObject p in _presets.Values) list.Add(Copy(p));
            return list;
        }

        public JsonNode AddPreset(JsonObject a) {
            int position = Int(a, "position");
            if (position < 1 || position > 9) throw new DeviceError("position must be 1-9");
            _presets[position] = Preset(position, Text(a, "name", true), Text(a, "url", true), Text(a, "group", false) ?? "public");
            return Presets();
        }

        public JsonNode RemovePreset(JsonObject a) {
            int id = Int(a, "id");
            if (id == 10) throw new DeviceError("The blank slot cannot be removed");
            _presets.Remove(id);
            return Presets();
        }

        public JsonNode SetBlank(JsonObject body) {
            string color = Text(body, "BlankColor", true);
            if (!Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$")) throw new DeviceError("BlankColor must be #RRGGBB");
            _presets[10]["BlankColor"] = color;
            return Presets();
        }

        public JsonNode Recall(JsonObject a) {
            int id = Int(a, "id");
            JsonObject slot;
            if (!_presets.TryGetValue(id, out slot)) throw new DeviceError("No preset in slot " + id);
            foreach (JsonObject p in _presets.Values) p["current"] = p == slot;
            return Select((string)slot["name"], (string)slot["url"], slot["group"] == null ? "" : (string)slot["group"]);
        }

        public JsonNode SelectSpec(JsonObject a) {
            string name = Text(a, "name", true), url = Text(a, "url", true), group = Text(a, "group", false) ?? "public";
            foreach (JsonObject p in _presets.Values) p["current"] = false;
            return Select(name, url, group);
        }

        private JsonNode Select(string name, string url, string group) {
            JsonNode c = _s["current"];
            c["name"] = name; c["url"] = url; c["group"] = group; c["online"] = url.Length > 0;
            return c;
        }

        public JsonNode SetNumber(string section, JsonObject a, string key) { Int(a, key); return Store(section, a, key); }

        public JsonNode PtzControl(JsonObject a) {
            Text(a, "Action", true);
            _s["ptz"] = Copy(a);
            return _s["ptz"];
        }

        /// <summary>One codec WebSocket message; bitrates wander a little so the values look live.</summary>
        public JsonObject Telemetry(Random random) {
            int channels = Channels();
            string signal = _s["audio"]["signal"] is JsonValue v && v.TryGetValue(out string text) ? text : "hdmi";
            return new JsonObject {
                ["video_encode"] = new JsonObject {
                    ["hb"] = new JsonObject { ["bitrate_bps"] = 1200000L * Quality() + random.Next(-1500000, 1500001), ["connection_num"] = Encoding() ? 1 : 0, ["encode_type"] = "NDI HB", ["resolution"] = "1920x1080", ["color_format"] = "YUV422", ["color_depth"] = 8 },
                    ["hx"] = new JsonObject { ["bitrate_bps"] = 12000000 + random.Next(-300000, 300001), ["connection_num"] = 0, ["encode_type"] = "H.264", ["resolution"] = "1920x1080" }
                },
                ["audio_encode"] = new JsonObject {
                    ["pcm"] = new JsonObject { ["bitrate_bps"] = 48000 * 16 * channels, ["samplerate"] = 48000, ["channels"] = channels },
                    ["aac"] = new JsonObject { ["bitrate_bps"] = 192000 + random.Next(-4000, 4001), ["samplerate"] = 48000, ["channels"] = channels }
                },
                ["video_source"] = new JsonObject { ["source"] = "hdmi", ["resolution"] = "1920x1080", ["color_format"] = "YUV422", ["color_depth"] = 8 },
                ["audio_source"] = new JsonObject { ["source"] = signal, ["samplerate"] = 48000, ["channels"] = channels }
            };
        }
    }
}
