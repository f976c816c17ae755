/*
 * Runs the plug-in end to end for the tests. Terminal starts the host executable in its own
 * process and temporary directory, types console commands into its stdin, and collects its stdout,
 * trace file and action logs. Station listens on loopback in place of the base station, records
 * each JSON object the plug-in sends and acknowledges addressed commands. Poll.Until is the single
 * waiting primitive: every Wait, WaitAction and WaitBinds re-reads a fresh snapshot until a
 * condition holds or a deadline passes. Station.Send writes to the last accepted stream, so the
 * plug-in must have connected before a test sends a frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BribeZa;
using Xunit.Sdk;

namespace BribeZaCoster.Tests
{
    static class Poll
    {
        /// <summary>
        /// Probes first and checks the deadline only after a failed check, so probe always runs at
        /// least once and the value that made the deadline pass is still tested. The exception
        /// message carries that last value, which is how a failing test shows what was actually on
        /// screen or received.
        /// </summary>
        public static T Until<T>(Func<T> probe, Func<T, bool> done, string what, int seconds = 20)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                T value = probe();
                if (done(value))
                    return value;
                if (DateTime.Now > deadline)
                    throw new XunitException($"Не дождались: {what}\n{value}");
                // Every waiter polls at 100 ms, so any time a test measures between two waits is
                // only accurate to about that step.
                Thread.Sleep(100);
            }
        }

        /// <summary>A frame as the base station sends it, with CRC-16/MCRF4XX.</summary>
        public static byte[] Frame(string json)
        {
            // The length field counts the whole frame, so 6 is added for the four header bytes and
            // two CRC bytes. For example, 10 bytes of JSON give a 16-byte frame: frame[1] = 16,
            // frame[2] = 0, the JSON at offsets 4 to 13, and the CRC at 14 and 15.
            byte[] frame = new byte[Encoding.UTF8.GetByteCount(json) + 6];
            frame[1] = (byte)frame.Length;
            frame[2] = (byte)(frame.Length >> 8);
            Encoding.UTF8.GetBytes(json).CopyTo(frame, 4);
            // Reflected CRC over bytes 0 to length-3, starting at 0xFFFF with polynomial 0x8408
            // and no final XOR, stored low byte first.
            int crc = 0xFFFF;
            for (int i = 0; i < frame.Length - 2; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
            }
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Binding port 0 lets the OS choose a port, which is then released. The port is only known
        /// to be free at that moment. Tests use it for a listener started later, or for one never
        /// started at all.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>The base station on loopback: records the frames it gets, confirms coster commands whose MSG is in Confirm.</summary>
    sealed class Station : IDisposable
    {
        /// <summary>
        /// Holds the port actually bound, which is the OS-chosen one when the constructor gets 0.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Serve reads this set on its own thread. Tests remove entries before the plug-in sends
        /// the matching command, so the station then stays silent and the plug-in's retry paths
        /// run.
        /// </summary>
        public readonly HashSet<int> Confirm = new HashSet<int> { 31, 34, 1 };
        private readonly TcpListener mListener;
        private readonly List<string> mReceived = new List<string>();
        /// <summary>
        /// Replaced on each accepted connection. Send writes to whichever client connected last,
        /// and it is null until the first one arrives.
        /// </summary>
        private NetworkStream mStream;

        public Station(int port = 0)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string[] Received
        {
            // Returns a copy taken under the lock, so callers can enumerate it while Serve keeps
            // adding.
            get { lock (mReceived) return mReceived.ToArray(); }
        }

        public string[] Wait(string part, int count = 1, int seconds = 20) =>
            Poll.Until(() => Received.Where(j => j.Contains(part)).ToArray(), found => found.Length >= count, "БПА получает " + part, seconds);

        public void Send(string json)
        {
            byte[] frame = Poll.Frame(json);
            // The lock keeps a test's Send and Serve's confirmations from interleaving their bytes
            // in one stream.
            lock (mListener)
                mStream.Write(frame, 0, frame.Length);
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Clients are served one at a time. A reconnecting plug-in is accepted only
                    // after the previous connection's Read returns 0 or throws.
                    mStream = mListener.AcceptTcpClient().GetStream();
                    var buffer = new byte[4096];
                    int read;
                    while ((read = mStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Header and CRC bytes are ignored because only brace-delimited text is
                        // matched. Only JSON objects without nested braces are picked up, and each
                        // read chunk is scanned on its own.
                        foreach (Match json in Regex.Matches(Encoding.UTF8.GetString(buffer, 0, read), @"\{[^{}]*\}"))
                        {
                            lock (mReceived)
                                mReceived.Add(json.Value);
                            Message msg = Message.fromJson(json.Value);
                            // A confirmation goes only to commands that carry a DST_AD other than
                            // -1 and whose MSG is in Confirm. It is a MSG 31 with ACK_MSG set to
                            // the command's type and SRC_AD set to the address that was targeted,
                            // so it appears to come from that coster.
                            if (msg.DST_AD != -1 && Confirm.Contains(msg.MSG))
                                Send($"{{\"MSG\":31,\"ACK_MSG\":{msg.MSG},\"SRC_AD\":{msg.DST_AD},\"MID\":{msg.MID},\"R_GRP\":{msg.R_GRP},\"CHR_N\":{msg.CHR_N}}}");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose() => mListener.Stop();
    }

    /// <summary>A terminal: the host stand-in with the plug-in in a process of its own, its own APPDATA and working directory.</summary>
    sealed class Terminal : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, so parallel or repeated terminals never share settings, logs or
        /// trace.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bribeza-" + Guid.NewGuid());
        private readonly Process mProcess;
        private readonly List<string> mLines = new List<string>();

        /// <summary>
        /// more is inserted raw before the closing brace, so it must start with a comma, as Job11
        /// does.
        /// </summary>
        public static string Config(int wlaPort, int charger = 2, string more = "") =>
            $"{{\"wla_ip\":\"127.0.0.1\",\"wla_port\":{wlaPort},\"charger_number\":{charger},\"radio_group\":0,\"iiko_message_timeout\":0," +
            $"\"http_connection\":false,\"coster_answer_waiting\":300,\"coster_attach_retrains\":2,\"coster_alert_retrains\":2{more}}}";

        public Terminal(string settings, Action<string> prepare = null)
        {
            string home = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "iiko/CashServer/PluginConfigs/BribeZaCoster"));
            File.WriteAllText(SettingsFile, settings);
            Directory.CreateDirectory(Path.Combine(Dir, "Plugins/BribeZaCoster"));
            File.Copy(Path.Combine(home, "Plugins/BribeZaCoster/drateria-client.html"), Path.Combine(Dir, "Plugins/BribeZaCoster/drateria-client.html"));
            // Runs after the settings and page are in place but before the process starts, so
            // files it writes are already there at the plug-in's first look.
            prepare?.Invoke(Dir);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(home, "FrontHost.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Dir,
            };
            // Pointing APPDATA at Dir keeps each terminal's per-user files inside its own
            // temporary tree.
            start.EnvironmentVariables["APPDATA"] = Dir;
            // Under Mono, this makes path lookups ignore case and backslash differences.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            mProcess = Process.Start(start);
            // Output arrives on a thread-pool thread, so mLines is locked here and in Lines.
            mProcess.OutputDataReceived += (s, e) => { if (e.Data != null) lock (mLines) mLines.Add(e.Data); };
            mProcess.BeginOutputReadLine();
        }

        public string SettingsFile => Path.Combine(Dir, "iiko/CashServer/PluginConfigs/BribeZaCoster/drateria-coster-plugin-settings.json");

        public string[] Lines
        {
            get { lock (mLines) return mLines.ToArray(); }
        }

        public void Send(string line)
        {
            // Bytes are written to the base stream directly, so Cyrillic text reaches the host as
            // UTF-8 whatever encoding the StandardInput writer uses. Flush makes the line
            // available at once.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            mProcess.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            mProcess.StandardInput.BaseStream.Flush();
        }

        public string[] Wait(string part, int count = 1, int seconds = 20) =>
            Poll.Until(() => Lines.Where(l => l.Contains(part)).ToArray(), found => found.Length >= count, "на экране " + part, seconds);

        public string Trace => Read(Path.Combine(Dir, "front-host.log"));

        /// <summary>
        /// Joins every file in the action-log folder into one string. It is empty when the folder
        /// does not exist yet, so pollers can call it before the plug-in has logged anything.
        /// </summary>
        public string Actions =>
            string.Concat(Directory.Exists(ActionsDir) ? Directory.GetFiles(ActionsDir).Select(Read) : new string[0]);

        public string ActionsDir => Path.Combine(Dir, "iiko/CashServer/Logs/BRIBEZA_ACTIONS");

        /// <summary>
        /// Returns the whole action text once any line starts with the given prefix, so callers can
        /// assert on fields of that entry.
        /// </summary>
        public string WaitAction(string line, int seconds = 20) =>
            Poll.Until(() => Actions, a => a.Split('\n').Any(l => l.StartsWith(line)), "в журнале действий " + line, seconds);

        /// <summary>Opens the user's session and waits until the plug-in has subscribed to the host's notifications.</summary>
        public void Login(string name)
        {
            // The login command is sent again on every poll until the trace shows the
            // subscription. Each round waits about 400 ms.
            Poll.Until(() => { Send("login " + name); Thread.Sleep(300); return Trace; }, t => t.Contains("FrontHost.Named"), "подписки плагина");
        }

        /// <summary>Waits until the plug-in has listed its binds after the traced change of a bind.</summary>
        public void WaitBinds(string change, int seconds = 20) =>
            Poll.Until(() => Trace, t => Regex.IsMatch(t, Regex.Escape(change) + @"[\s\S]*LIST sMapWaiterCharger"), "привязки после " + change, seconds);

        /// <summary>Signs the user in once the plug-in's login worker has set up its timers, as its first reminder shows.</summary>
        public void SignIn(string name)
        {
            Login(name);
            Wait("Необходимо войти в плагин DrateRia", seconds: 30);
            // Lines before this index are skipped, so a menu listed earlier cannot be mistaken for
            // the one requested next.
            int before = Lines.Length;
            Send("menu 0");
            string item = Poll.Until(() => Lines.Skip(before).FirstOrDefault(l => l.Contains(": " + name + " ")), l => l != null, "пункт " + name);
            // A line such as "  0: <name> [...]" trims to "0: ..." and splits at the colon to "0",
            // the item number typed back. The two "y" lines answer the confirmations that follow.
            Send(item.Trim().Split(':')[0]);
            Send("y");
            Send("y");
            WaitAction("signin");
        }

        public void Kill() => mProcess.Kill();

        public void Dispose()
        {
            // Asks the host to quit so it can save its settings, as Job01 checks. It is killed
            // only if it has not exited within 10 s.
            if (!mProcess.HasExited)
            {
                Send("quit");
                if (!mProcess.WaitForExit(10000))
                    mProcess.Kill();
            }
        }

        private static string Read(string path)
        {
            if (!File.Exists(path))
                return "";
            // Sharing ReadWrite and Delete lets the log be read while the plug-in still holds it
            // open for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        }
    }
}
