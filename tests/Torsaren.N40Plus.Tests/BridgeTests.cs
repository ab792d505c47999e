/*
 * Drives TorsarenN40PlusBridge through the same entry points a SIMPL+ program uses, each test
 * building a Rig and disposing it when its using block ends. Commands go in either through the
 * named N40 methods or through Execute with an operation number and a JSON argument string.
 * Results are read back through Rig.Op (Success or a CanonicalError), Rig.Data, and the text lines
 * recorded for each feedback kind, found with Rig.Last and Rig.Has. Work that completes later,
 * such as preset feedback, the realtime feed and polling, is awaited with Rig.Until instead of
 * being asserted at once. Expected values trace back to DeviceState's initial settings, such as
 * the name N40-Plus-01, firmware 2.1.0, presets 1, 2 and 10 and three scanned sources.
 */
using System.Threading;
using Torsaren.N40Plus.Core;
using Torsaren.N40Plus.Runtime;
using Xunit;

namespace Torsaren.N40Plus.Tests
{
    /// <summary>Each job of the bridge, called as a SIMPL+ program calls it, against the device stand-in.</summary>
    public class BridgeTests
    {
        [Fact]
        public void Connection_comes_online_with_the_device_identity_and_disconnects()
        {
            // A Rig built with default arguments is already connected, so the connection and
            // device lines can be read without calling Connect.
            using (var rig = new Rig())
            {
                Assert.StartsWith("connection Online 1 N40Plus None", rig.Last("connection"));
                // Name and firmware come from DeviceState's "device" and "firmware" sections; its
                // default "encoder" mode is reported as Encode.
                Assert.Equal("device N40 Plus N40-Plus-01 2.1.0 Encode", rig.Last("device"));
                Assert.Equal(1, rig.Bridge.Supports("Encode"));
                Assert.Equal(0, rig.Bridge.Supports("Multiview"));
                rig.Bridge.Disconnect();
                Assert.StartsWith("connection Disconnected 0", rig.Last("connection"));
            }
        }

        [Fact]
        public void Connection_errors_reach_the_connection_callback()
        {
            // A wrong password gets as far as the device and comes back as AuthFailed with
            // AuthenticationFailed, not as a transport error.
            using (var wrong = new Rig(password: "nope"))
                Assert.StartsWith("connection AuthFailed 0 N40Plus AuthenticationFailed", wrong.Last("connection"));
            using (var rig = new Rig(connect: false))
            {
                // Configure before Attach is refused at once, and the last word of the line names
                // the step that has to come first.
                rig.Bridge.Configure(rig.Endpoint, "admin", "secret", "en", 0, 0, "");
                Assert.StartsWith("connection Disconnected 0 Auto InvalidParameter Attach", rig.Last("connection"));
            }
            using (var rig = new Rig(connect: false))
            {
                rig.Bridge.Attach(rig.Key);
                rig.Bridge.Connect();
                // The reverse gap: Connect after Attach but before any Configure names Configure
                // as the missing step.
                Assert.StartsWith("connection Disconnected 0 Auto InvalidParameter Configure", rig.Last("connection"));
                // A non-empty last Configure argument is refused as well, and this line also names
                // Attach.
                rig.Bridge.Configure(rig.Endpoint, "admin", "secret", "en", 0, 0, "U4");
                Assert.StartsWith("connection Disconnected 0 Auto InvalidParameter Attach", rig.Last("connection"));
                // Nothing listens on port 1 of the loopback address, so Connect fails. The failure
                // arrives later, which is why it is awaited rather than asserted.
                rig.Bridge.Configure("127.0.0.1:1", "admin", "secret", "en", 0, 0, "");
                rig.Bridge.Connect();
                Rig.Until(() => rig.Has("connection Failed 0 N40Plus TransportFailure"));
                rig.Bridge.Configure(rig.Endpoint, "admin", "secret", "en", 0, 0, "");
                // Configuring again after that failed Connect, with no Disconnect in between, is
                // reported as SessionConflict.
                Assert.StartsWith("connection Disconnected 0 Auto SessionConflict", rig.Last("connection"));
            }
        }

        [Fact]
        public void Execute_checks_session_operation_and_arguments_then_masks_the_data()
        {
            using (var rig = new Rig(connect: false))
            {
                // Without a connection, Execute fails as Offline before the operation or its
                // arguments are looked at.
                rig.Bridge.Execute((ushort)DeviceOperation.GetNetwork, "{}");
                Assert.Equal(CanonicalError.Offline, rig.Op(DeviceOperation.GetNetwork).Error);
            }
            using (var rig = new Rig())
            {
                // 999 is no DeviceOperation value, so it is reported as Unsupported even though
                // the session is online.
                rig.Bridge.Execute(999, "{}");
                Assert.Equal(CanonicalError.Unsupported, rig.Op((DeviceOperation)999).Error);
                // Neither malformed JSON nor valid JSON that is not an object is accepted as
                // arguments. Each of the two calls is matched by one Op read below.
                rig.Bridge.Execute((ushort)DeviceOperation.GetNetwork, "{oops");
                rig.Bridge.Execute((ushort)DeviceOperation.GetNetwork, "[1]");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.GetNetwork).Error);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.GetNetwork).Error);
                rig.Bridge.Execute((ushort)DeviceOperation.Authenticate, "{\"username\":\"admin\",\"password\":\"secret\"}");
                Assert.True(rig.Op(DeviceOperation.Authenticate).Success);
                // The token the device returns is replaced with *** before the data reaches the
                // program.
                Assert.Equal("{\"token\":\"***\"}", rig.Data(DeviceOperation.Authenticate));
            }
        }

        [Fact]
        public void Work_mode_switches_and_the_state_follows()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                Assert.EndsWith("Decode", rig.Last("device"));
                // Only encoder and decoder are accepted as modes, so standby is refused as
                // InvalidParameter.
                rig.Bridge.SetMode("standby");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetWorkMode).Error);
            }
        }

        [Fact]
        public void Encoder_settings_reach_the_device_and_quality_needs_encoder_mode()
        {
            using (var rig = new Rig())
            {
                // The hostname call reports through SetHostname, and the new name then shows in
                // the device line.
                rig.Bridge.N40Name("Studio-A");
                Assert.True(rig.Op(DeviceOperation.SetHostname).Success);
                Assert.Contains("Studio-A", rig.Last("device"));
                rig.Bridge.N40Identity("Studio-A", "Wide", "studio");
                Assert.True(rig.Op(DeviceOperation.SetNdiHbConfig).Success);
                // N40Field reads a single field from the cached GetDeviceInfo section, here the
                // channel name that N40Identity just set.
                Assert.Equal("Wide", rig.Bridge.N40Field((ushort)DeviceOperation.GetDeviceInfo, "channel_name"));
                // Raw Execute takes the same operation with "name" instead of the device_name key,
                // and it is still accepted.
                rig.Bridge.Execute((ushort)DeviceOperation.SetNdiHbConfig, "{\"name\":\"Studio-B\",\"channel_name\":\"Tight\"}");
                Assert.True(rig.Op(DeviceOperation.SetNdiHbConfig).Success);
                rig.Bridge.N40Quality(150);
                Assert.True(rig.Op(DeviceOperation.ConfigureEncoder).Success);
                rig.Bridge.Execute((ushort)DeviceOperation.ConfigureEncoder, "{\"ndi_connection\":\"multicast\",\"netprefix\":\"239.1.0.0\",\"netmask\":\"255.255.0.0\",\"ttl\":4}");
                Assert.True(rig.Op(DeviceOperation.ConfigureEncoder).Success);
                // N40Field returns text, so the numeric ttl of 4 comes back as "4".
                Assert.Equal("4", rig.Bridge.N40Field((ushort)DeviceOperation.GetDeviceInfo, "ttl"));
                rig.Bridge.SetMode("decoder");
                // The switch's result is read before quality is sent again, so the
                // ConfigureEncoder call below runs with the device in decoder mode.
                rig.Op(DeviceOperation.SetWorkMode);
                rig.Bridge.N40Quality(150);
                // The same quality of 150 that succeeded in encoder mode is refused once the
                // device decodes.
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.ConfigureEncoder).Error);
            }
        }

        [Fact]
        public void Input_audio_is_set_and_read_back()
        {
            using (var rig = new Rig())
            {
                // Volume 120 with 2 channels is accepted, and the signal can be read back from the
                // GetInputAudio section.
                rig.Bridge.N40Audio(120, 2, "linein", "ebu");
                Assert.True(rig.Op(DeviceOperation.SetInputAudio).Success);
                Assert.Equal("linein", rig.Bridge.N40Field((ushort)DeviceOperation.GetInputAudio, "signal"));
                // Only the channel count changed, to 3, so the rejection is caused by that value
                // alone.
                rig.Bridge.N40Audio(120, 3, "linein", "ebu");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetInputAudio).Error);
            }
        }

        [Fact]
        public void Decoder_source_is_selected_and_sources_are_discovered()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                rig.Bridge.N40Source("Cam X", "ndi://cam-x", "public");
                Assert.True(rig.Op(DeviceOperation.SelectSource).Success);
                // The trailing 1 is the online flag, which is set because the URL is not empty.
                Assert.Equal("decoder Cam X ndi://cam-x 1", rig.Last("decoder"));
                // An empty argument string, not only "{}", is accepted for an operation that needs
                // no arguments. The data holds the device's scan list.
                rig.Bridge.Execute((ushort)DeviceOperation.DiscoverSources, "");
                Assert.Contains("ndi://studio/cam1", rig.Data(DeviceOperation.DiscoverSources));
            }
        }

        [Fact]
        public void Presets_are_saved_recalled_stepped_and_deleted()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                // Slot 3 is added to presets 1, 2 and 10, giving four. PresetIdAt and PresetNameAt
                // count from 1 in id order, so position 3 is the new preset and position 9 is past
                // the end and gives "".
                rig.Bridge.N40Save(3, "Cam 3", "ndi://cam-3", "public");
                Assert.True(rig.Op(DeviceOperation.SavePreset).Success);
                Assert.Equal(4, rig.Bridge.PresetCount());
                Assert.Equal("3", rig.Bridge.PresetIdAt(3));
                Assert.Equal("Cam 3", rig.Bridge.PresetNameAt(3));
                Assert.Equal("", rig.Bridge.PresetIdAt(9));
                // While the recall is in flight the pending line carries the preset id and 1, and
                // once the result is read it is cleared to "pending 0 0".
                rig.Bridge.RecallPreset(3);
                Assert.True(rig.Has("pending 3 1"));
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                Assert.Equal("pending 0 0", rig.Last("pending"));
                // Preset lines read as position, id, name and a flag, so "3 3" is the third entry,
                // whose id is 3.
                Rig.Until(() => rig.Has("preset 3 3 Cam 3 1"));
                // Stepping from position 3 goes to position 4, which is the Blank preset with id
                // 10. The next step goes past the end.
                rig.Bridge.NextPreset();
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                Assert.Equal("Blank", rig.Bridge.PresetNameAt(4));
                rig.Bridge.NextPreset();
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                rig.Bridge.RecallQuickPreset(2);
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                // Pin 5 finds no preset, since only four are stored (ids 1, 2, 3 and 10).
                rig.Bridge.RecallPresetPin(5);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.RecallPreset).Error);
                rig.Bridge.NextPresetPage();
                Assert.StartsWith("page 1 1 4 2 1 Camera 2", rig.Last("page"));
                // After slot 3 is deleted, RecallPreset(3) fails. RecallPreset takes a slot id,
                // not a position, and id 3 is gone even though position 3 now holds Blank.
                rig.Bridge.N40Delete(3);
                Assert.True(rig.Op(DeviceOperation.DeletePreset).Success);
                Assert.Equal(3, rig.Bridge.PresetCount());
                rig.Bridge.RecallPreset(3);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.RecallPreset).Error);
            }
        }

        [Fact]
        public void Presets_wrap_when_stepping_past_either_end()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                // With presets 1, 2 and 10, id 10 is the last entry. NextPreset wraps to position
                // 1 and PreviousPreset wraps back to position 3, which is id 10.
                rig.Bridge.RecallPreset(10);
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                rig.Bridge.NextPreset();
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                Rig.Until(() => rig.Has("preset 1 1 Camera 1 1"));
                rig.Bridge.PreviousPreset();
                Assert.True(rig.Op(DeviceOperation.RecallPreset).Success);
                Rig.Until(() => rig.Has("preset 3 10 Blank 1"));
            }
        }

        [Fact]
        public void Output_resolution_and_gain_are_set()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                Assert.Equal(1, rig.Bridge.OutputCount());
                // The rate is an integer: 2997 is accepted and 2996 is refused with the same
                // resolution. The output line shows the single HDMI output with its new
                // resolution.
                rig.Bridge.N40Output("1280x720", 2997);
                Assert.True(rig.Op(DeviceOperation.SetOutputResolution).Success);
                Assert.Equal("output 1 HDMI 1280x720", rig.Last("output"));
                rig.Bridge.N40Output("1280x720", 2996);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetOutputResolution).Error);
                rig.Bridge.N40Gain(30);
                Assert.True(rig.Op(DeviceOperation.SetOutputGain).Success);
                rig.Bridge.Execute((ushort)DeviceOperation.GetOutputs, "{}");
                // N40Gain(30) reads back as audio_gain -10, so the bridge converts the gain before
                // sending it.
                Assert.Contains("\"audio_gain\":-10", rig.Data(DeviceOperation.GetOutputs));
            }
        }

        [Fact]
        public void Blank_colour_and_smooth_switching()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                // Only #RRGGBB hex is accepted; a colour name such as red is refused.
                rig.Bridge.N40Blank("#1a2b3c");
                Assert.True(rig.Op(DeviceOperation.SetBlankColor).Success);
                rig.Bridge.N40Blank("red");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetBlankColor).Error);
                rig.Bridge.Execute((ushort)DeviceOperation.SetSmooth, "{\"smooth\":500}");
                Assert.True(rig.Op(DeviceOperation.SetSmooth).Success);
                // 500 is accepted and 10001 is refused as out of range.
                rig.Bridge.Execute((ushort)DeviceOperation.SetSmooth, "{\"smooth\":10001}");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetSmooth).Error);
            }
        }

        [Fact]
        public void Tally_is_set_and_published()
        {
            using (var rig = new Rig())
            {
                rig.Bridge.N40Tally(1, 0);
                Assert.True(rig.Op(DeviceOperation.SetTally).Success);
                Assert.Equal("tally 1 0", rig.Last("tally"));
                // Tally values are flags, so a program value of 2 is refused rather than stored.
                rig.Bridge.N40Tally(2, 0);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetTally).Error);
            }
        }

        [Fact]
        public void Ptz_moves_and_recalls_camera_presets()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                rig.Bridge.N40Ptz("left", 50, 0);
                Assert.True(rig.Op(DeviceOperation.PtzControl).Success);
                // For load-preset, the third argument is the camera preset number, and GetPtz
                // shows it stored as "id".
                rig.Bridge.N40Ptz("load-preset", 0, 3);
                Assert.True(rig.Op(DeviceOperation.PtzControl).Success);
                rig.Bridge.Execute((ushort)DeviceOperation.GetPtz, "{}");
                Assert.Contains("\"id\":3", rig.Data(DeviceOperation.GetPtz));
                // Only known PTZ actions pass, so "spin" is refused even with a valid speed.
                rig.Bridge.N40Ptz("spin", 50, 0);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.PtzControl).Error);
            }
        }

        [Fact]
        public void Discovery_servers_manual_targets_and_network_through_execute()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                rig.Bridge.Execute((ushort)DeviceOperation.SetDiscoveryServer, "{\"enable\":true,\"servers\":[{\"ip\":\"127.0.0.1\"}]}");
                Assert.True(rig.Op(DeviceOperation.SetDiscoveryServer).Success);
                rig.Bridge.Execute((ushort)DeviceOperation.SetManualTargets, "{\"ip\":[\"127.0.0.2\"],\"group_name\":[\"public\"]}");
                Assert.True(rig.Op(DeviceOperation.SetManualTargets).Success);
                rig.Bridge.Execute((ushort)DeviceOperation.GetManualTargets, "{}");
                Assert.Contains("127.0.0.2", rig.Data(DeviceOperation.GetManualTargets));
                rig.Bridge.Execute((ushort)DeviceOperation.GetNetwork, "{}");
                Assert.Contains("\"ip\":\"127.0.0.1\"", rig.Data(DeviceOperation.GetNetwork));
                // The discovery enable flag must be a JSON boolean; the string "yes" is refused.
                rig.Bridge.Execute((ushort)DeviceOperation.SetDiscoveryServer, "{\"enable\":\"yes\",\"servers\":[]}");
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.SetDiscoveryServer).Error);
            }
        }

        [Fact]
        public void Reboot_and_codec_restart_need_confirmation()
        {
            using (var rig = new Rig())
            {
                rig.Bridge.N40Reboot(0);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.Reboot).Error);
                rig.Bridge.N40RestartCodec(0);
                Assert.Equal(CanonicalError.InvalidParameter, rig.Op(DeviceOperation.RestartCodec).Error);
                rig.Bridge.N40Reboot(1);
                Assert.True(rig.Op(DeviceOperation.Reboot).Success);
                rig.Bridge.N40RestartCodec(1);
                Assert.True(rig.Op(DeviceOperation.RestartCodec).Success);
            }
        }

        [Fact]
        public void Raw_sections_are_read_after_refresh_qsys()
        {
            using (var rig = new Rig(mode: "decoder"))
            {
                // Raw section keys are "n40_" followed by the operation number, and the list and
                // metric getters below use those keys.
                string presets = "n40_" + (int)DeviceOperation.GetPresets, firmware = "n40_" + (int)DeviceOperation.GetFirmware;
                rig.Bridge.RefreshQsys();
                // The test waits only until the PTZ section has a non-empty Action; the assertions
                // after it expect the other sections to have arrived by then.
                Rig.Until(() => rig.Bridge.N40Field((ushort)DeviceOperation.GetPtz, "Action") != "");
                // Three scanned sources and presets 1, 2 and 10 give both lists a count of 3. List
                // positions count from 1, so position 2 is Camera 2 and position 4 gives "".
                Assert.Equal(3, rig.Bridge.GetListCount("n40_" + (int)DeviceOperation.GetSources));
                Assert.Equal("2.1.0", rig.Bridge.N40Field((ushort)DeviceOperation.GetFirmware, "softwareVersion"));
                Assert.Equal("2.1.0", rig.Bridge.GetMetric(firmware, "softwareVersion"));
                Assert.Contains("\"ndiVersion\"", rig.Bridge.GetSection(firmware));
                // N40Flag gives 1 for both the number 1 and true, and 0 for false, as the output
                // and discovery sections hold these different JSON types.
                Assert.Equal(1, rig.Bridge.N40Flag((ushort)DeviceOperation.GetOutputs, "enable"));
                Assert.Equal(0, rig.Bridge.N40Flag((ushort)DeviceOperation.GetDiscoveryServer, "enable"));
                Assert.Equal(3, rig.Bridge.GetListCount(presets));
                Assert.Equal("Camera 2", rig.Bridge.GetListField(presets, 2, "name"));
                Assert.Equal("", rig.Bridge.GetListField(presets, 4, "name"));
                Assert.Equal(1, rig.Bridge.N40Verified((ushort)DeviceOperation.SetTally));
                Assert.Equal(0, rig.Bridge.N40Verified((ushort)DeviceOperation.GetTally));
            }
        }

        [Fact]
        public void Realtime_feed_gives_live_feedback_until_stopped()
        {
            using (var rig = new Rig())
            {
                // Before the feed is enabled, freshness is "0".
                Assert.Equal("0", rig.Bridge.GetFeedback("realtimefresh"));
                rig.Bridge.SetRealtimeEnabled(1);
                Rig.Until(() => rig.Bridge.GetFeedback("realtimefresh") == "1");
                Assert.Equal("Codec WebSocket connected", rig.Bridge.GetFeedback("realtimestatus"));
                // HB bitrate is derived from quality with a little jitter (1,200,000 × 100 ±
                // 1,500,000), so it is only checked for being positive.
                Assert.True(long.Parse(rig.Bridge.GetFeedback("hbbitratebps")) > 0);
                Assert.Equal("1920x1080", rig.Bridge.GetFeedback("inputresolution"));
                rig.Bridge.SetRealtimeEnabled(0);
                // There is no condition to wait on after stopping, so the sleep gives the feed
                // time to shut down. Freshness then returns to "0" and the live values are cleared
                // to "".
                Thread.Sleep(200);
                Assert.Equal("0", rig.Bridge.GetFeedback("realtimefresh"));
                Assert.Equal("", rig.Bridge.GetFeedback("hbbitratebps"));
            }
        }

        [Fact]
        public void Polling_picks_up_a_change_made_on_the_device()
        {
            using (var rig = new Rig())
            using (var other = new TorsarenN40PlusBridge())
            {
                rig.Bridge.SetPollingInterval(1);
                // The second bridge attaches under a key of its own, then connects to the same
                // device endpoint as the rig.
                other.Attach(rig.Key + "-other");
                other.Configure(rig.Endpoint, "admin", "secret", "en", 0, 0, "");
                bool online = false;
                // The callback is set before Connect so the Online phase is not missed. The |=
                // keeps online true once that phase has been seen.
                other.ConnectionCallback = (c, a, adapter, e, m) => online |= c == (ushort)ConnectionPhase.Online;
                other.Connect();
                Rig.Until(() => online);
                other.N40Tally(1, 1);
                // The tally is changed through the other bridge, so the rig's bridge can only
                // learn of it through its one-second polling.
                Rig.Until(() => rig.Last("tally") == "tally 1 1");
                // Polling is turned off again before the rig is disposed.
                rig.Bridge.SetPollingInterval(0);
            }
        }

        [Fact]
        public void Another_familys_call_reports_unsupported()
        {
            using (var rig = new Rig())
            {
                // These calls belong to other device families, so the N40 Plus bridge reports each
                // one as Unsupported under the operation it maps to.
                rig.Bridge.SetN60VideoField(0, "yuv", "422");
                Assert.Equal(CanonicalError.Unsupported, rig.Op(DeviceOperation.SetN60VideoEncoder).Error);
                rig.Bridge.SelectDockOutput(2);
                // SelectDockOutput only chooses an output, so the Unsupported result is read from
                // ApplyDockOutput's SetOutput call.
                rig.Bridge.ApplyDockOutput("1920x1080", 1, "");
                Assert.Equal(CanonicalError.Unsupported, rig.Op(DeviceOperation.SetOutput).Error);
                rig.Bridge.SelectMultiviewRow(1, 1);
                Assert.Equal(CanonicalError.Unsupported, rig.Op(DeviceOperation.SelectSource).Error);
                rig.Bridge.CubeRecordAll(1);
                Assert.Equal(CanonicalError.Unsupported, rig.Op(DeviceOperation.RecordStart).Error);
            }
        }
    }
}
