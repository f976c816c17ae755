/*
 * Unit tests for the radio bridge's rules: packet framing and CRC, JSON message encoding, repeater
 * filtering, settings files, log and notice queues, waiter-to-charger binding, order-number
 * cutting and radio command filling. The tests share static state (global settings, the plugin
 * log, the bind table, the radio counters), so parallel runs are switched off. Each test's
 * constructor resets the settings and the log before the test runs. Some tests reach private
 * queues by reflection to check what was enqueued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BribeZa;
using Resto.Front.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BribeZaCoster.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// One temp file serves as the trace for every test, so the trace text builds up over the
        /// whole run.
        /// </summary>
        private static readonly string TraceFile = Path.GetTempFileName();

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with charger 2 and group 1,
        /// even after a test sets charger_number to 0.
        /// </summary>
        public RuleTests()
        {
            PluginContext.Log = new FrontHost.FileLog(TraceFile);
            Settings.sGlobalSettings = new Settings { wla_ip = "127.0.0.1", charger_number = 2, radio_group = 1 };
        }

        private static byte[] Frame(string json) => PacketParser.createPacket(Message.fromJson(json));

        [Fact]
        public void PacketFrameHasHeaderJsonAndMcrf4xxCrc()
        {
            // The standard MCRF4XX check string with its check value appended low byte first must
            // pass the CRC check.
            Assert.True(PacketParser.checkCRC(Encoding.ASCII.GetBytes("123456789").Concat(new byte[] { 0x91, 0x6F }).ToArray()));

            byte[] frame = Frame("{\"MSG\":26,\"MID\":1}");
            Assert.Equal(Poll.Frame("{\"MSG\":26,\"MID\":1}"), frame);
            // The second header byte is the total frame length: a 4-byte header, 18 JSON bytes and
            // a 2-byte CRC give 24.
            Assert.Equal(new byte[] { 0, 24, 0, 0 }, frame.Take(4));
            Assert.True(PacketParser.checkCRC(frame));
        }

        [Fact]
        public void PacketsAreExtractedFromFramesAndRepeaterJsonAndSplitAndBadCrcIsDropped()
        {
            Assert.Equal(32, PacketParser.ExtractJsonPackets(Frame("{\"MSG\":32,\"SRC_AD\":7}")).Single().MSG);

            // Two frames joined back to back must come out as two messages, in order, with their
            // own source addresses.
            var two = PacketParser.ExtractJsonPackets(Frame("{\"MSG\":32,\"SRC_AD\":7,\"CHR_N\":2}").Concat(Frame("{\"MSG\":33,\"SRC_AD\":8}")).ToArray());
            Assert.Equal(new[] { 32, 33 }, two.Select(m => m.MSG));
            Assert.Equal(new[] { 7, 8 }, two.Select(m => m.SRC_AD));

            byte[] bad = Frame("{\"MSG\":31,\"MID\":77}");
            // Flipping bits in the last byte breaks the CRC trailer, so the packet must be dropped
            // and the bad-CRC entry written to the trace.
            bad[bad.Length - 1] ^= 0x55;
            Assert.False(PacketParser.checkCRC(bad));
            Assert.Empty(PacketParser.ExtractJsonPackets(bad));
            Assert.Contains("НеверноеCRCПакета", File.ReadAllText(TraceFile));

            // Unframed JSON objects written one after another, as on the repeater link, are split
            // into separate messages.
            Assert.Equal(new[] { 3, 0 }, PacketParser.ExtractJsonPackets(Encoding.UTF8.GetBytes("{\"REQ\":3777,\"MSG\":3,\"RES\":\"Пётр\"}{\"REQ\":3777,\"MSG\":0,\"RES\":\"Анна\"}")).Select(m => m.MSG));
            // A fragment with no closing brace is returned whole as a single piece.
            Assert.Equal(new[] { "{\"MSG\":1" }, PacketParser.SplitPackets("{\"MSG\":1"));
        }

        [Fact]
        public void MessageJsonLeavesOutUnsetFieldsAndCarriesWaiterNameInBind()
        {
            // Fields that were never set are left out of the JSON, and the keys keep a fixed
            // order.
            Assert.Equal("{\"MSG\":26,\"MID\":3}", Message.toJson(new Message { MSG = 26, MID = 3 }));

            string bind = Message.toJson(new Message { REQ = Settings.BIND_MSG_REQ, MSG = 2, RES = "Пётр" });
            // REQ is written before MSG, and the name is kept as literal Cyrillic text rather than
            // escaped.
            Assert.Equal("{\"REQ\":3777,\"MSG\":2,\"RES\":\"Пётр\"}", bind);
            Assert.Equal("Пётр", Message.fromJson(bind).RES);
        }

        [Fact]
        public void RepeaterFilterDropsOwnChargerPingsAndOtherGroups()
        {
            // With charger 2 and group 1, a ping that carries our own charger number is rejected.
            Assert.False(RepeaterFilter.Validate(new Message { MSG = 32, CHR_N = 2, R_GRP = 1 }));
            // For MSG 31, DAT holds the charger number, so DAT equal to our own charger is
            // rejected too.
            Assert.False(RepeaterFilter.Validate(new Message { MSG = 31, DAT = 2, R_GRP = 1 }));
            // A message with no group and no bind REQ is rejected.
            Assert.False(RepeaterFilter.Validate(new Message { MSG = 26 }));
            Assert.False(RepeaterFilter.Validate(new Message { MSG = 32, CHR_N = 3, R_GRP = 0 }));
            Assert.True(RepeaterFilter.Validate(new Message { MSG = 32, CHR_N = 3, R_GRP = 1 }));
            // A bind message is accepted even though it has no group.
            Assert.True(RepeaterFilter.Validate(new Message { REQ = Settings.BIND_MSG_REQ, MSG = 3, RES = "Пётр" }));
        }

        [Fact]
        public void SettingsAreReadFallBackToDefaultsAndRoundTrip()
        {
            // The trailing slash is needed because paths in this test are built by joining the
            // folder and the file name as strings.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "a.json", "{\"wla_ip\":\"127.0.0.1\",\"charger_number\":4,\"slave_repeater_mode\":true}");
            Settings read = Settings.getFromFileExt("a.json", dir);
            Assert.Equal(4, read.charger_number);
            Assert.True(read.slave_repeater_mode);
            // A field missing from the file keeps its default value.
            Assert.Equal(8000, read.coster_answer_waiting);

            // The missing comma makes the JSON invalid, so the whole result must equal a fresh
            // Settings, and the password text must not reach the trace.
            File.WriteAllText(dir + "broken.json", "{\"remote_vault_password\":\"пароль-хранилища\" \"charger_number\":4}");
            Assert.Equal(Settings.toJson(new Settings()), Settings.toJson(Settings.getFromFileExt("broken.json", dir)));
            Assert.DoesNotContain("пароль-хранилища", File.ReadAllText(TraceFile));
            Assert.Equal(Settings.toJson(new Settings()), Settings.toJson(Settings.getFromFileExt("missing.json", dir)));

            var custom = new Settings { wla_ip = "127.0.0.1", charger_number = 7, radio_log = true, remote_vault_user = "касса", coster_alert_retrains = 3 };
            Assert.True(Settings.writeToFileExt(custom, "b.json", dir));
            Assert.Equal(Settings.toJson(custom), Settings.toJson(Settings.getFromFileExt("b.json", dir)));
        }

        [Fact]
        public void LogLinesAndNoticesFromManyThreadsAreAllQueued()
        {
            // Both queues are private statics, so reflection is used to read their counts after
            // the threads finish.
            var logs = (Queue<string>)typeof(Http).GetField("sMessages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var notices = (System.Collections.ICollection)typeof(FrontNotifications).GetField("sQueue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var failures = new List<Exception>();
            var threads = Enumerable.Range(0, 4).Select(_ => new System.Threading.Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 100000; i++)
                    {
                        Http.sendLog("строка лога");
                        FrontNotifications.Warning("уведомление");
                    }
                }
                catch (Exception e)
                {
                    lock (failures)
                        failures.Add(e);
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Empty(failures);
            // Four threads each post 100000 notices, and all 400000 must be kept.
            Assert.Equal(400000, notices.Count);
            // The log queue ends up holding only 50 lines, so it keeps a bounded number while the
            // notice queue keeps all of them.
            Assert.Equal(50, logs.Count);
            Assert.All(logs, line => Assert.Equal("строка лога", line));
        }

        [Fact]
        public void WaiterBindsKeepOneWaiterPerChargerAndOneChargerPerWaiter()
        {
            // The bind table is static and outlives single tests, so it is cleared before use.
            WaiterBindManager.Init(new WlaRepeater());
            WaiterBindManager.GetBindings().Clear();

            WaiterBindManager.SetBindFromLocal("Иван");
            Assert.Equal(Tuple.Create("Иван", 2), WaiterBindManager.GetLocalBind());
            // A second local bind replaces the first, so only one waiter stays bound to our
            // charger.
            WaiterBindManager.SetBindFromLocal("Пётр");
            Assert.Equal(new[] { "Пётр" }, WaiterBindManager.GetRegistered());

            WaiterBindManager.SetBindFromRemote(Tuple.Create("Иван", 3));
            // A new waiter on charger 3 pushes out the waiter who held it.
            WaiterBindManager.SetBindFromRemote(Tuple.Create("Анна", 3));
            Assert.False(WaiterBindManager.HasUserBind("Иван"));
            // Moving a waiter to charger 4 frees charger 3 rather than holding both.
            WaiterBindManager.SetBindFromRemote(Tuple.Create("Анна", 4));
            Assert.Equal(new Dictionary<string, int> { ["Пётр"] = 2, ["Анна"] = 4 }, WaiterBindManager.GetBindings());

            // A remote bind to our own charger 2 displaces the local waiter and becomes the local
            // bind.
            WaiterBindManager.SetBindFromRemote(Tuple.Create("Анна", 2));
            Assert.Equal(Tuple.Create("Анна", 2), WaiterBindManager.GetLocalBind());
            // Charger 0 in a raw bind removes that waiter's binding.
            WaiterBindManager.RegisterBindRaw(Tuple.Create("Анна", 0), true);
            Assert.Null(WaiterBindManager.GetLocalBind());
            Assert.Empty(WaiterBindManager.GetBindings());

            // With charger_number 0, a local bind is not recorded.
            Settings.sGlobalSettings.charger_number = 0;
            WaiterBindManager.SetBindFromLocal("Иван");
            Assert.Null(WaiterBindManager.GetLocalBind());
            Assert.Empty(WaiterBindManager.GetBindings());
        }

        [Theory]
        [InlineData(12, 12)]
        [InlineData(1012, 12)]
        [InlineData(999, 999)]
        [InlineData(0, 555)]
        [InlineData(1000, 555)]
        [InlineData(3000, 555)]
        public void OrderNumberIsCutToThreeDigitsAndZeroBecomes555(int order, int coster)
        {
            // Numbers above 999 keep their last three digits, so 1012 gives 12, while 0, 1000 and
            // 3000 all give 000 and become 555.
            Assert.Equal(coster, Front.NormalizeOrderNumber(order));
        }

        [Fact]
        public void RadioSendFillsEachCommandAndWrapsCounters()
        {
            var connector = new WlaConnector();
            var queue = (Queue<byte[]>)typeof(WlaConnector).GetField("sendingQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connector);
            Radio.init(connector, new WlaRepeater());
            // Each queued frame is decoded by skipping the 4-byte header and the 2-byte CRC
            // trailer.
            Func<Message> next = () => { byte[] f = queue.Dequeue(); return Message.fromJson(Encoding.UTF8.GetString(f, 4, f.Length - 6)); };
            var coster = new Dictionary<string, string> { ["DST_AD"] = "7" };

            int mid = Radio.Send(Radio.MsgType.CosterActivate, coster);
            Message m = next();
            // For CosterActivate, DST_AD comes from the dictionary, CHR_N and DAT both carry
            // charger 2, and the returned value equals the frame's MID.
            Assert.Equal(new[] { 31, 0, 32, 6, 1, 5, 7, 1, 2, 2, mid }, new[] { m.MSG, m.REQ, m.ACK_MSG, m.SRC_CL, m.SRC_AD, m.DST_CL, m.DST_AD, m.R_GRP, m.CHR_N, m.DAT, m.MID });
            Assert.InRange(m.PID, 0, 7);

            Radio.Send(Radio.MsgType.CosterNumberSending, coster);
            m = next();
            // For CosterNumberSending, ACK_MSG is -1 and REQ is 1.
            Assert.Equal(new[] { 34, 1, -1, 6, 1, 5, 7, 1, 2, 2 }, new[] { m.MSG, m.REQ, m.ACK_MSG, m.SRC_CL, m.SRC_AD, m.DST_CL, m.DST_AD, m.R_GRP, m.CHR_N, m.DAT });

            Radio.Send(Radio.MsgType.CosterCall, coster);
            // CosterCall queues the same frame twice.
            Assert.Equal(2, queue.Count);
            m = next();
            Assert.Equal(Message.toJson(m), Message.toJson(next()));
            Assert.Equal(new[] { 1, 1, 6, 1, 5, 7, 1, 2, 2 }, new[] { m.MSG, m.REQ, m.SRC_CL, m.SRC_AD, m.DST_CL, m.DST_AD, m.R_GRP, m.CHR_N, m.DAT });

            Assert.Equal(1, Radio.Send(Radio.MsgType.WlaTimeoutSetting, new Dictionary<string, string> { ["N_TO_N"] = "100" }));
            // N_TO_N is passed in as a string but written as the number 100.
            Assert.Equal("{\"REQ\":1,\"MSG\":51,\"SRC_CL\":1,\"MID\":1,\"N_TO_N\":100}", Message.toJson(next()));

            // A coster command with no address throws FormatException.
            Assert.Throws<FormatException>(() => Radio.Send(Radio.MsgType.CosterCall, new Dictionary<string, string>()));

            Radio.init(null, null);
            int last = Radio.Send(Radio.MsgType.Ping);
            // Pings are sent until the returned counter reaches 4095, with at most 4096 tries, and
            // the next send must wrap to 0.
            for (int i = 0; i < 4096 && last != 4095; i++)
                last = Radio.Send(Radio.MsgType.Ping);
            Assert.Equal(0, Radio.Send(Radio.MsgType.Ping));
            int pid = Radio.nextPid();
            // The packet id wraps the same way, from 7 back to 0.
            for (int i = 0; i < 8 && pid != 7; i++)
                pid = Radio.nextPid();
            Assert.Equal(0, Radio.nextPid());
        }
    }
}
