/*
 * Turns messages into binary frames and back for the radio link. A frame is a zero byte, a 16-bit
 * length, another zero byte, the UTF-8 JSON text of a message, and a 16-bit checksum. createPacket
 * builds frames with computeCRC. ExtractJsonPackets scans received bytes for brace-delimited JSON,
 * checks the length and checksum (through checkCRC) when a header and trailer surround it, and
 * turns each accepted span into a Message. SplitPackets separately cuts a string after each
 * closing brace plus two trailing characters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BribeZa
{
    class PacketParser
    {
        /// <summary>
        /// Computes a 16-bit checksum over packet[from..to], with both ends included, starting from
        /// 0xFFFF and applying no final inversion. Each byte is XORed with the low byte of the
        /// running value, mixed with its own shift by 4, then folded back with shifts by 8, 4 and
        /// 3. If to is less than from, the result is 0xFFFF.
        /// </summary>
        private static ushort computeCRC(byte[] packet, int from, int to)
        {
            ushort crc = 0xFFFF;
            for (int i = from; i <= to; i++)
            {
                byte s = packet[i];
                s ^= ((byte)(crc & 0x00FF));
                s ^= ((byte)(s << 4));
                crc = (ushort)(((s << 8 | ((crc >> 8) & 0xFF)) ^ (s >> 4)) ^ (s << 3));
            }
            return crc;
        }
        public static bool checkCRC(byte[] packet)
        {
            // The checksum covers every byte except the last two. Those two hold the stored value,
            // low byte first. BitConverter reads them in the same order that createPacket wrote
            // them.
            ushort crc = computeCRC(packet, 0, packet.Length - 3);
            byte src1 = packet[packet.Length-1];
            byte src0 = packet[packet.Length - 2];
            ushort source_src = BitConverter.ToUInt16(new byte[] { src0, src1 }, 0);
            Log.TraceInfo($"crc = {crc} source_src = {source_src}");
            return source_src == crc;
        }
        /// <summary>
        /// Cuts raw into chunks that each end two characters after a '}', which is where a frame's
        /// checksum sits. "A}xyB}zw" gives "A}xy" and "B}zw". With no '}', or with fewer than two
        /// characters after the first one, raw is returned as one chunk. Text after the last cut
        /// that holds no '}' is not added.
        /// </summary>
        public static List<string> SplitPackets(string raw)
        {
            List<string> dataList = new List<string>();
            try
            {
                int indOfCLB = raw.IndexOf('}');
                if (indOfCLB < 0 || raw.Length - indOfCLB <= 2)
                {
                    dataList.Add(raw);
                    return dataList;
                }
                do
                {

                    dataList.Add(raw.Substring(0, Math.Min(indOfCLB + 3, raw.Length)));
                    raw = raw.Remove(0, Math.Min(indOfCLB + 3, raw.Length));
                    indOfCLB = raw.IndexOf('}');
                } while (raw.Contains<char>('}'));
            }
            catch (Exception e)
            {
                Log.TraceInfo("Ошибка парсинга сообщения " + raw + " " + e.StackTrace + " " + e.Message);
            }
            return dataList;
        }

        public static List<Message> ExtractJsonPackets(byte[] data)
        {
            StringBuilder crcBuilder = new StringBuilder();
            // ISO-8859-1 maps each byte to exactly one character, so an index in raw is the same
            // index in data. The header lookups and the paired trimming below depend on that.
            Encoding bytesAsChars = Encoding.GetEncoding("iso-8859-1");
            string raw = crcBuilder.Append(bytesAsChars.GetString(data)).ToString();
            List<Message> lms = new List<Message>();

            Log.TraceInfo($"ПринятыеДанные " + BitConverter.ToString(data));

            while (raw.Contains<char>('{') && raw.Contains<char>('}') && raw.IndexOf('{') < raw.IndexOf('}'))
            {
                try
                {
                    int indStart = raw.IndexOf('{');
                    int indEnd = raw.IndexOf('}');
                    Regex re = new Regex(@"(\{[^{}]*\})", RegexOptions.Multiline);
                    Match ma = re.Match(raw);
                    string json = "";
                    if (ma.Success)
                    {
                        // The match is turned back into its original bytes and then decoded as
                        // UTF-8, so multi-byte characters in the JSON come out correctly.
                        json = Encoding.UTF8.GetString(bytesAsChars.GetBytes(ma.Groups[1].Value));
                    }
                    // An empty "{}" or a failed match counts as no message.
                    bool valid = json.Length > 2;

                    Log.TraceInfo($"ПроверяемыеДанные {BitConverter.ToString(data)}, " +
                        $"ИнтерпретированоСообщение[from {indStart} to {indEnd}]: {json}");

                    // A frame needs at least four header bytes before '{' and two checksum bytes
                    // after '}'. For a 7-byte JSON at index 4, indEnd is 10 and the declared
                    // length must be 10-4+1+6 = 13.
                    bool framed = indStart >= 4 && indEnd <= raw.Length - 3;
                    if (framed)
                    {
                        int len = BitConverter.ToUInt16(new byte[] { data[indStart - 3], data[indStart - 2] }, 0);
                        // The frame is rejected unless its first byte is zero and the declared
                        // length both fits in data and equals the JSON span plus 6.
                        if (data[indStart - 4] == 0 && data.Length >= len && len == indEnd - indStart + 1 + 6)
                        {
                            byte[] through = data.Skip(indStart - 4).Take(indEnd - indStart + 1 + 6).ToArray();
                            bool result = PacketParser.checkCRC(through);
                            if (!result)
                            {
                                valid = false;
                                string ss = crcBuilder.Append(Encoding.UTF8.GetString(through)).ToString();
                                Log.TraceInfo(" - НеверноеCRCПакета "
                                    + (ss.Length >= (indEnd - indStart + 1 + 6) ? ss.Substring(indStart - 4, indEnd - indStart + 1 + 6) : ss) + ",  "
                                + $" ДанныеJson [{indStart} to {indEnd}], РасчетнаяДлина {len}");
                            }
                        }
                        else
                        {
                            valid = false;
                            Log.TraceInfo(" - НевернаяДлинаПакета " + raw.Substring(indStart - 4) + ",  "
                                                + $" [{indStart} to {indEnd}], РасчетнаяДлина = {len}, ФактическаяДлина = {indEnd - indStart + 1 + 6}");
                        }
                    }

                    if (valid)
                    {
                        lms.Add(Message.fromJson(json));
                    }

                    // For a framed message this removes the frame through its checksum, otherwise
                    // through the '}'. raw and data are trimmed by the same count so their indices
                    // stay aligned.
                    int processed = indEnd + (framed ? 3 : 1);
                    Log.TraceInfo("ОбработанныйБуфер " + raw.Substring(0, processed));
                    raw = raw.Remove(0, processed);
                    data = data.Skip(processed).ToArray();
                }
                catch (Exception e)
                {
                    Log.TraceInfo(" - ИсключениеПарсингДанных " + raw + " \n" + e.Message + " \n" + e.StackTrace);
                    // Any failure, including a Message.fromJson error, ends parsing and returns
                    // the messages gathered so far. The rest of the buffer is dropped.
                    return lms;
                }
            }
            return lms;
        }

        /// <summary>
        /// For a 2-byte JSON "{}", len is 8: byte 0 is 0, bytes 1–2 hold 8, byte 3 is 0, bytes 4–5
        /// hold the JSON, and bytes 6–7 hold the checksum over bytes 0–5.
        /// </summary>
        public static byte[] createPacket(Message msg)
        {
            var rawData = Encoding.UTF8.GetBytes(Message.toJson(msg));
            int len = rawData.Length + 6;
            var data = new byte[len];
            var lenData = BitConverter.GetBytes((ushort)len);
            data[0] = 0;
            data[1] = lenData[0];
            data[2] = lenData[1];
            data[3] = 0;
            for (int i = 4; i < data.Length - 2; i++)
            {
                data[i] = rawData[i - 4];
            }
            var crc = BitConverter.GetBytes(computeCRC(data, 0, len - 3));
            data[len - 2] = crc[0];
            data[len - 1] = crc[1];
            return data;
        }
    }
}
