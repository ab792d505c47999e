/*
 * Tests the rules the bridge rests on. N40PlusAdapter is checked directly: Build for request
 * paths, bodies and refused arguments, Parse for mapping replies and transport failures to
 * CanonicalError, Apply for writing replies into CanonicalState, and Verify for readback matching.
 * CrestronHttpTransport is run against a live DeviceServer. DeviceSession is driven over
 * FakeTransport through Execute, with Rig.Until waiting on its callbacks. JsonValue parsing,
 * printing and redaction are exercised, including under a culture with a comma decimal separator.
 */
using System;
using System.Globalization;
using System.Threading;
using Torsaren.N40Plus.Core;
using Torsaren.N40Plus.Runtime;
using Xunit;

namespace Torsaren.N40Plus.Tests
{
    /// <summary>The rules the jobs rest on: argument checks, readback, replies, transport, session queue and JSON.</summary>
    public class RuleTests
    {
        private static N40PlusAdapter Adapter(WorkMode mode)
        {
            // The state holds a mode and exactly one preset with id 2, so a recall of id 2 builds
            // while a recall of id 3 is refused as absent.
            var adapter = new N40PlusAdapter { LastState = new CanonicalState { Mode = mode } };
            adapter.LastState.Presets.Add(new PresetInfo { Id = 2 });
            return adapter;
        }

        private static ApiRequest Build(DeviceOperation op, string json, WorkMode mode)
        {
            // A token is supplied so operations that need authentication can be built without a
            // login step.
            return Adapter(mode).Build(op, JsonValue.Parse(json), new AuthContext { Token = "tok" });
        }

        /// <summary>
        /// Every row is expected to throw ArgumentException from Build: unaccepted numbers, unknown
        /// or conflicting keys, control characters or objects where text belongs, a preset id not
        /// in the state, an out-of-range position, an empty server entry and the string "true"
        /// where a boolean is expected.
        /// </summary>
        [Theory]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"quality\":12.5}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"quality\":74}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"quality\":100}", WorkMode.Decode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"other\":1}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"ndi_connection\":\"tcp\"}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"device_name\":\"a\\u0001b\"}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"device_name\":{}}", WorkMode.Encode)]
        [InlineData(DeviceOperation.ConfigureEncoder, "{\"ndi_connection\":\"multicast\",\"netprefix\":\"239.0.0.0\",\"netmask\":\"255.0.0.0\"}", WorkMode.Encode)]
        [InlineData(DeviceOperation.SetInputAudio, "{\"channels\":3}", WorkMode.Encode)]
        [InlineData(DeviceOperation.SetOutput, "{\"frame_rate\":29.970001}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SetOutput, "{\"channels\":1}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SetOutput, "{\"sample_rate\":44100}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SetOutput, "{\"mapping\":{}}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SetOutput, "{\"mapping\":[{\"output_channel\":9,\"source_channel\":1}]}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SetOutput, "{\"mapping\":[{\"output_channel\":1}]}", WorkMode.Decode)]
        [InlineData(DeviceOperation.RecallPreset, "{\"id\":3}", WorkMode.Decode)]
        [InlineData(DeviceOperation.SavePreset, "{\"position\":10,\"name\":\"x\",\"url\":\"y\"}", WorkMode.Decode)]
        [InlineData(DeviceOperation.GetPresets, "{}", WorkMode.Unknown)]
        [InlineData(DeviceOperation.SetWorkMode, "{}", WorkMode.Encode)]
        [InlineData(DeviceOperation.SetDiscoveryServer, "{\"enable\":true,\"servers\":[{}]}", WorkMode.Encode)]
        [InlineData(DeviceOperation.Reboot, "{\"confirmed\":\"true\"}", WorkMode.Encode)]
        public void Adapter_refuses_bad_arguments(DeviceOperation op, string json, WorkMode mode)
        {
            Assert.Throws<ArgumentException>(() => Build(op, json, mode));
        }

        [Theory]
        [InlineData(DeviceOperation.SetOutput, "{\"frame_rate\":29.97,\"mapping\":[{\"output_channel\":8,\"source_channel\":16}]}", "/api/decoderMode/output/modify.json")]
        [InlineData(DeviceOperation.RecallPreset, "{\"id\":2}", "/api/decoderMode/current/add.json?id=2")]
        [InlineData(DeviceOperation.SelectSource, "{\"name\":\"A B&C\",\"url\":\"ndi://x\"}", "/api/decoderMode/current/addSpec.json?name=A%20B%26C&url=ndi%3A%2F%2Fx&group=public")]
        [InlineData(DeviceOperation.PtzControl, "{\"action\":\"load-preset\",\"id\":3,\"speed\":9}", "/api/decoderMode/ptz/ptzControl.json?Action=load-preset&id=3")]
        [InlineData(DeviceOperation.PtzControl, "{}", "/api/decoderMode/ptz/ptzControl.json?Action=stop-all&speed=0")]
        public void Adapter_builds_requests_with_escaped_queries_and_defaults(DeviceOperation op, string json, string path)
        {
            Assert.Equal(path, Build(op, json, WorkMode.Decode).Path);
        }

        [Fact]
        public void Adapter_logs_in_then_sends_the_token_cookie_and_posts_json()
        {
            var adapter = Adapter(WorkMode.Decode);
            var auth = new AuthContext();
            ApiRequest login = adapter.Build(DeviceOperation.Authenticate, JsonValue.Parse("{\"username\":\"ad min\",\"password\":\"p&w\"}"), auth);
            // Login credentials travel escaped in the query, and no Cookie header is sent before a
            // token exists.
            Assert.Equal("/api/users/login.json?user=ad%20min&password=p%26w", login.Path);
            Assert.False(login.Headers.ContainsKey("Cookie"));
            // A token holding a semicolon and space is refused, since it would split the Cookie
            // header; the accepted token is kept in auth for later builds.
            Assert.False(adapter.Parse(DeviceOperation.Authenticate, Reply(200, "{\"result\":\"ok\",\"data\":{\"token\":\"a; b\"}}"), auth).Success);
            Assert.True(adapter.Parse(DeviceOperation.Authenticate, Reply(200, "{\"result\":\"ok\",\"data\":{\"token\":\"T-1\"}}"), auth).Success);
            // The key x is dropped from the body, and the cookie joins the escaped user name with
            // the stored token.
            ApiRequest tally = adapter.Build(DeviceOperation.SetTally, JsonValue.Parse("{\"pgm\":1,\"x\":2}"), auth);
            Assert.Equal("user=ad%20min; token=T-1", tally.Headers["Cookie"]);
            Assert.Equal("POST", tally.Method);
            Assert.Equal("{\"pgm\":1}", tally.Body);
            Assert.Equal("application/json", tally.ContentType);
        }

        private static TransportResponse Reply(int status, string body) { return new TransportResponse { StatusCode = status, Body = body }; }

        /// <summary>
        /// Data unwraps the data member when present and is otherwise the whole body. A non-200
        /// status gives ApiError even with an ok body or non-JSON text, while non-JSON with 200
        /// gives ParseError. An error result whose msg mentions an expired token counts as an
        /// authentication failure. Failed results carry null data.
        /// </summary>
        [Theory]
        [InlineData(200, "{\"result\":\"ok\",\"data\":{\"a\":1}}", CanonicalError.None, "{\"a\":1}")]
        [InlineData(200, "{\"result\":\"ok\",\"b\":2}", CanonicalError.None, "{\"result\":\"ok\",\"b\":2}")]
        [InlineData(200, "{\"result\":\"auth-failed\"}", CanonicalError.AuthenticationFailed, "null")]
        [InlineData(200, "{\"result\":\"error\",\"msg\":\"Token expired\"}", CanonicalError.AuthenticationFailed, "null")]
        [InlineData(200, "{\"result\":\"error\",\"msg\":\"busy\"}", CanonicalError.ApiError, "null")]
        [InlineData(500, "{\"result\":\"ok\"}", CanonicalError.ApiError, "null")]
        [InlineData(404, "<html>", CanonicalError.ApiError, "null")]
        [InlineData(200, "<html>", CanonicalError.ParseError, "null")]
        public void Replies_map_to_their_errors(int status, string body, CanonicalError error, string data)
        {
            AdapterResult result = new N40PlusAdapter().Parse(DeviceOperation.GetTally, Reply(status, body), new AuthContext());
            Assert.Equal(error, result.Error);
            Assert.Equal(error == CanonicalError.None, result.Success);
            Assert.Equal(data, result.Data.ToString());
        }

        [Fact]
        public void Transport_failures_map_to_their_errors()
        {
            var adapter = new N40PlusAdapter();
            // No AuthContext is needed for these; TimedOut maps to Timeout, TlsFailure to
            // TlsFailure, and a bare error message to TransportFailure.
            Assert.Equal(CanonicalError.Timeout, adapter.Parse(DeviceOperation.GetTally, new TransportResponse { TimedOut = true, ErrorMessage = "timeout" }, null).Error);
            Assert.Equal(CanonicalError.TlsFailure, adapter.Parse(DeviceOperation.GetTally, new TransportResponse { TlsFailure = true, ErrorMessage = "x" }, null).Error);
            Assert.Equal(CanonicalError.TransportFailure, adapter.Parse(DeviceOperation.GetTally, new TransportResponse { ErrorMessage = "refused" }, null).Error);
        }

        [Fact]
        public void Apply_puts_presets_outputs_mode_and_tally_into_the_state()
        {
            var adapter = new N40PlusAdapter();
            var state = new CanonicalState();
            // Ids 0 and 11 are dropped, leaving 1 and 10; id 10 without a name becomes Blank, and
            // CurrentReported is set only where the reply carried current.
            AdapterResult presets = adapter.Parse(DeviceOperation.GetPresets, Reply(200, "{\"result\":\"ok\",\"data\":[{\"id\":0},{\"id\":1,\"name\":\"A\",\"current\":true},{\"id\":10,\"name\":\"X\"},{\"id\":11}]}"), null);
            adapter.Apply(DeviceOperation.GetPresets, presets, state);
            Assert.Equal(new[] { 1, 10 }, state.Presets.ConvertAll(p => p.Id).ToArray());
            Assert.Equal("Blank", state.Presets[1].Name);
            Assert.True(state.Presets[0].Current && state.Presets[0].CurrentReported && !state.Presets[1].CurrentReported);
            adapter.Apply(DeviceOperation.GetOutputs, adapter.Parse(DeviceOperation.GetOutputs, Reply(200, "{\"result\":\"ok\",\"data\":{\"resolution\":\"1280x720\",\"enable\":1}}"), null), state);
            Assert.True(state.Outputs[0].Enabled);
            adapter.Apply(DeviceOperation.GetWorkMode, adapter.Parse(DeviceOperation.GetWorkMode, Reply(200, "{\"result\":\"ok\",\"data\":{\"mode\":\"decoder\"}}"), null), state);
            Assert.Equal(WorkMode.Decode, state.Mode);
            adapter.Apply(DeviceOperation.GetTally, adapter.Parse(DeviceOperation.GetTally, Reply(200, "{\"result\":\"ok\",\"data\":{\"pgm\":1,\"pvw\":0,\"password\":\"x\"}}"), null), state);
            Assert.True(state.Tally.Program && !state.Tally.Preview);
            // The raw reply is kept in Qsys under n40_ plus the operation number, with the
            // password value replaced by three asterisks.
            Assert.Equal("***", state.Qsys.Get("n40_" + (int)DeviceOperation.GetTally).Get("password").AsString(""));
            // A non-ok reply leaves the previously applied mode in place instead of resetting it.
            adapter.Apply(DeviceOperation.GetWorkMode, adapter.Parse(DeviceOperation.GetWorkMode, Reply(200, "{\"result\":\"busy\"}"), null), state);
            Assert.Equal(WorkMode.Decode, state.Mode);
        }

        /// <summary>
        /// Rows show a blank color compared without case but only on id 10, the requested name
        /// checked against device_name, 1.0 matching 1 but the string "1" not, extra fields allowed
        /// but an extra mapping entry refused, and an empty request never verified.
        /// </summary>
        [Theory]
        [InlineData(DeviceOperation.RecallPreset, "{\"id\":3}", "[{\"id\":3,\"current\":true}]", true)]
        [InlineData(DeviceOperation.RecallPreset, "{\"id\":3}", "[{\"id\":3,\"current\":false}]", false)]
        [InlineData(DeviceOperation.DeletePreset, "{\"id\":3}", "[]", true)]
        [InlineData(DeviceOperation.DeletePreset, "{\"id\":3}", "[{\"id\":3,\"url\":\"x\"}]", false)]
        [InlineData(DeviceOperation.SavePreset, "{\"position\":3,\"name\":\"A\",\"url\":\"u\"}", "[{\"id\":3,\"name\":\"A\",\"url\":\"u\"}]", true)]
        [InlineData(DeviceOperation.SavePreset, "{\"position\":3,\"name\":\"A\",\"url\":\"u\"}", "[{\"id\":3,\"name\":\"B\",\"url\":\"u\"}]", false)]
        [InlineData(DeviceOperation.SetBlankColor, "{\"BlankColor\":\"#aabbcc\"}", "[{\"id\":10,\"BlankColor\":\"#AABBCC\"}]", true)]
        [InlineData(DeviceOperation.SetBlankColor, "{\"BlankColor\":\"#aabbcc\"}", "[{\"id\":9,\"BlankColor\":\"#aabbcc\"}]", false)]
        [InlineData(DeviceOperation.SetHostname, "{\"name\":\"A\",\"device_name\":\"B\"}", "{\"device_name\":\"A\"}", true)]
        [InlineData(DeviceOperation.SetTally, "{\"pgm\":1}", "{\"pgm\":1.0,\"pvw\":0}", true)]
        [InlineData(DeviceOperation.SetTally, "{\"pgm\":1}", "{\"pgm\":\"1\"}", false)]
        [InlineData(DeviceOperation.SetOutput, "{\"mapping\":[{\"output_channel\":1}]}", "{\"mapping\":[{\"output_channel\":1,\"source_channel\":2}]}", true)]
        [InlineData(DeviceOperation.SetOutput, "{\"mapping\":[{\"output_channel\":1}]}", "{\"mapping\":[{\"output_channel\":1},{\"output_channel\":2}]}", false)]
        [InlineData(DeviceOperation.SetTally, "{}", "{}", false)]
        public void Verify_confirms_only_a_matching_readback(DeviceOperation op, string requested, string data, bool verified)
        {
            Assert.Equal(verified, N40PlusAdapter.Verify(op, JsonValue.Parse(requested), JsonValue.Parse(data)));
        }

        [Fact]
        public void Transport_reaches_the_device_in_each_endpoint_form_and_reports_errors()
        {
            using (var device = N40PlusDevice.DeviceServer.Start(0, "admin", "secret"))
            {
                // The second form adds surrounding spaces, a scheme and a trailing slash, and must
                // reach the same device.
                foreach (string endpoint in new[] { "127.0.0.1:" + device.Port, " http://127.0.0.1:" + device.Port + "/ " })
                    Assert.Equal(200, Send(endpoint, "/api/users/login.json?user=admin&password=secret").StatusCode);
                Assert.Equal(404, Send("127.0.0.1:" + device.Port, "nope").StatusCode);
            }
            // Nothing is expected to listen on port 1, so the response has status 0 and a
            // non-empty error message.
            TransportResponse refused = Send("127.0.0.1:1", "/api/mode/get.json");
            Assert.Equal(0, refused.StatusCode);
            Assert.NotEmpty(refused.ErrorMessage);
            using (var transport = new CrestronHttpTransport())
            {
                // An empty endpoint is refused at Configure.
                Assert.Throws<ArgumentException>(() => transport.Configure("", false, false));
                TransportResponse unconfigured = null;
                // Sending before Configure calls back before Send returns, since the response is
                // read without waiting; the failure names the exception type.
                transport.Send(new ApiRequest { Path = "/" }, r => unconfigured = r);
                Assert.Equal("Crestron transport failed: InvalidOperationException", unconfigured.ErrorMessage);
            }
        }

        private static TransportResponse Send(string endpoint, string path)
        {
            using (var transport = new CrestronHttpTransport())
            using (var done = new ManualResetEventSlim())
            {
                TransportResponse response = null;
                transport.Configure(endpoint, false, false);
                transport.Send(new ApiRequest { Path = path }, r => { response = r; done.Set(); });
                // Waits as long as Until does, so a hung request fails the test instead of
                // blocking it.
                Assert.True(done.Wait(15000));
                return response;
            }
        }

        private static AdapterResult Run(DeviceSession session, DeviceOperation op, string json, QueuePriority priority = QueuePriority.Normal)
        {
            AdapterResult result = null;
            session.Execute(op, JsonValue.Parse(json), priority, null, (o, r) => result = r);
            Rig.Until(() => result != null);
            return result;
        }

        [Fact]
        public void Session_runs_high_priority_before_normal_and_refuses_when_offline()
        {
            var transport = new FakeTransport();
            var offline = new DeviceSession("offline", () => transport, new SystemClock());
            // A session that never connected answers with Offline rather than queuing the request.
            Assert.Equal(CanonicalError.Offline, Run(offline, DeviceOperation.GetTally, "{}").Error);
            DeviceSession session = FakeTransport.Connect(transport, "encoder");
            // After connecting, Gate is reset so the tally reply is held; waiting for Sent to rise
            // ensures tally is in flight before the other two are queued.
            transport.Gate.Reset();
            int done = 0, sent = transport.Sent;
            session.Execute(DeviceOperation.GetTally, null, QueuePriority.Normal, null, (o, r) => Interlocked.Increment(ref done));
            Rig.Until(() => transport.Sent > sent);
            session.Execute(DeviceOperation.GetNetwork, null, QueuePriority.Normal, null, (o, r) => Interlocked.Increment(ref done));
            // Queued after GetNetwork, yet expected to run before it because of its High priority,
            // giving tally, firmware, network.
            session.Execute(DeviceOperation.GetFirmware, null, QueuePriority.High, null, (o, r) => Interlocked.Increment(ref done));
            transport.Gate.Set();
            Rig.Until(() => done == 3);
            Assert.Equal(new[] { "/api/tally/get.json", "/api/firmware/get.json", "/api/network/get.json" }, transport.Paths);
        }

        [Fact]
        public void Session_reads_presets_before_a_recall_and_fails_an_unconfirmed_change()
        {
            var transport = new FakeTransport();
            // Preset reads report id 2 as current, tally reads always report pgm 0, and everything
            // else gets a token reply.
            transport.Reply = r => r.Path.StartsWith("/api/decoderMode/preset/get.json") ? "{\"result\":\"ok\",\"data\":[{\"id\":2,\"current\":true}]}"
                : r.Path.StartsWith("/api/tally/get.json") ? "{\"result\":\"ok\",\"data\":{\"pgm\":0}}" : "{\"result\":\"ok\",\"data\":{\"token\":\"t\"}}";
            DeviceSession session = FakeTransport.Connect(transport, "decoder");
            Assert.True(Run(session, DeviceOperation.RecallPreset, "{\"id\":2}").Success);
            // A recall reads presets first, sends the add, then reads presets again to confirm id
            // 2 is current.
            Assert.Equal(new[] { "/api/decoderMode/preset/get.json", "/api/decoderMode/current/add.json", "/api/decoderMode/preset/get.json" }, transport.Paths);
            // The tally readback keeps pgm 0, so the change is never confirmed, fails with
            // VerificationFailed, and leaves Program false in the session state.
            AdapterResult change = Run(session, DeviceOperation.SetTally, "{\"pgm\":1}");
            Assert.Equal(CanonicalError.VerificationFailed, change.Error);
            Assert.False(session.State.Tally.Program);
        }

        [Fact]
        public void Json_reads_and_writes_device_replies_in_any_culture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so culture-dependent number parsing or printing
            // would break 29.97; the finally block restores the culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                string text = "{\"result\":\"ok\",\"data\":{\"list\":[1,29.97,-3e2,true,null,\"a\\\"b\\\\\\u00e9\\n\"],\"o\":{}}}";
                JsonValue value = JsonValue.Parse(" " + text + "\n");
                JsonValue list = value.Get("data").Get("list");
                Assert.Equal(29.97, list.ArrayValue[1].NumberValue);
                Assert.Equal("-300", list.ArrayValue[2].AsString(""));
                Assert.Equal("true", list.ArrayValue[3].AsString(""));
                Assert.Equal(JsonKind.Null, list.ArrayValue[4].Kind);
                Assert.Equal("a\"b\\\u00e9\n", list.ArrayValue[5].AsString(""));
                // Printing normalises -3e2 to -300, writes é unescaped and re-escapes the quote,
                // backslash and newline.
                Assert.Equal("{\"result\":\"ok\",\"data\":{\"list\":[1,29.97,-300,true,null,\"a\\\"b\\\\\u00e9\\n\"],\"o\":{}}}", value.ToString());
                // Missing members yield Null values that can be chained further; ArrayValue of an
                // object is empty; AsInt of a boolean falls back to the default 7.
                Assert.Equal(JsonKind.Null, value.Get("missing").Get("deeper").Kind);
                Assert.Empty(value.ArrayValue);
                Assert.Equal(7, list.ArrayValue[3].AsInt(7));
                Assert.True(JsonValue.From(1).AsBoolean(true));
                // Set returns the same instance and replaces the value in place, keeping result as
                // the first key.
                Assert.Same(value, value.Set("result", JsonValue.From("no")));
                Assert.StartsWith("{\"result\":\"no\",\"data\"", value.ToString());
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        /// <summary>
        /// Rows cover empty text, unclosed objects and strings, missing values, trailing commas,
        /// leading zeros, a bare decimal point, partial literals, trailing text, single quotes and
        /// an unknown escape.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("{\"a\":}")]
        [InlineData("[1,]")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("tru")]
        [InlineData("\"abc")]
        [InlineData("{\"a\":1}x")]
        [InlineData("{'a':1}")]
        [InlineData("\"\\x\"")]
        public void Json_rejects_broken_text(string text)
        {
            Assert.Throws<FormatException>(() => JsonValue.Parse(text));
        }

        [Fact]
        public void Redactor_masks_credentials_in_a_copy()
        {
            JsonValue value = JsonValue.Parse("{\"user\":\"a\",\"list\":[{\"Token\":\"t\"}],\"admin_password\":\"p\",\"none\":null}");
            // Token is matched regardless of case, admin_password by its password ending, inside
            // arrays too; names without such an ending and null values pass unchanged.
            Assert.Equal("{\"user\":\"a\",\"list\":[{\"Token\":\"***\"}],\"admin_password\":\"***\",\"none\":null}", JsonRedactor.Redact(value).ToString());
            // The input is left untouched; only the returned copy is masked.
            Assert.Equal("t", value.Get("list").ArrayValue[0].Get("Token").AsString(""));
        }
    }
}
