// Stand-in for the pager base station (БПА, "WLA") and its costers: listens on 127.0.0.1 (port from the command line,
// 37777 by default), answers the plug-in's frames as the station and its costers do, and sends each JSON line typed on stdin.
// Frame: byte 0, whole length (2 bytes little-endian), byte 0, JSON, CRC-16/MCRF4XX of all bytes before it (little-endian).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WlaStation
{
    public static class Program
    {
        private static readonly JavaScriptSerializer sJson = new JavaScriptSerializer();
        private static NetworkStream sStream;

        public static void Main(string[] args)
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            int port = args.Length > 0 ? int.Parse(args[0]) : 37777;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"БПА слушает 127.0.0.1:{port}");
            new Thread(ReadConsole) { IsBackground = true }.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                Console.WriteLine("Подключен плагин " + client.Client.RemoteEndPoint);
                sStream = client.GetStream();
                try
                {
                    Serve(sStream);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Соединение закрыто: " + e.Message);
                }
                client.Close();
            }
        }

        private static void ReadConsole()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    if (line.Trim().Length > 0)
                        Send(sJson.Deserialize<Dictionary<string, object>>(line));
                }
                catch (Exception e)
                {
                    Console.WriteLine("Не отправлено: " + e.Message);
                }
            }
        }

        private static void Serve(NetworkStream stream)
        {
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                    buffer.Add(chunk[i]);
                while (buffer.Count >= 3 && buffer.Count >= buffer[1] + (buffer[2] << 8))
                {
                    int length = buffer[1] + (buffer[2] << 8);
                    byte[] frame = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    string json = Encoding.UTF8.GetString(frame, 4, length - 6);
                    bool crcOk = Crc(frame, length - 2) == frame[length - 2] + (frame[length - 1] << 8);
                    Console.WriteLine("<- " + json + (crcOk ? "" : " (неверная CRC)"));
                    if (crcOk)
                        Answer(sJson.Deserialize<Dictionary<string, object>>(json));
                }
            }
        }

        private static void Answer(Dictionary<string, object> msg)
        {
            int type = Convert.ToInt32(msg["MSG"]);
            var answer = new Dictionary<string, object> { ["MSG"] = type };
            if (msg.ContainsKey("DST_AD"))
            {
                answer["MSG"] = 31;
                answer["ACK_MSG"] = type;
                answer["SRC_AD"] = msg["DST_AD"];
                foreach (var key in new[] { "MID", "R_GRP", "CHR_N" })
                    if (msg.ContainsKey(key))
                        answer[key] = msg[key];
            }
            else if (type == 16)
            {
                answer["DEV_TYPE"] = "WLA";
                answer["DEV_VER"] = "1.0";
                answer["WLA_TRANSP_MODE"] = 0;
            }
            else if (type == 70)
            {
                answer["CH"] = 1;
            }
            else if (type != 26 && type != 51)
            {
                return;
            }
            Send(answer);
        }

        private static void Send(Dictionary<string, object> msg)
        {
            string json = sJson.Serialize(msg);
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[body.Length + 6];
            frame[1] = (byte)frame.Length;
            frame[2] = (byte)(frame.Length >> 8);
            body.CopyTo(frame, 4);
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            lock (sJson)
            {
                sStream?.Write(frame, 0, frame.Length);
            }
            Console.WriteLine("-> " + json);
        }

        private static ushort Crc(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
