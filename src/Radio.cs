/*
 * Builds outgoing radio messages and hands them, as frames, to a connector queue and, in slave
 * repeater mode, to a repeater. init must store the connector and repeater before anything is
 * sent. Send fills a Message for the requested kind, stamps it with a rolling message id and, for
 * coster messages, a rolling packet id and this station's charger number and radio group from the
 * global settings. The same kind can have different numeric codes outgoing and incoming, so the
 * two code enums are kept apart. The helper senders skip building fields and pass ready messages
 * or bytes straight to the connector.
 */
using System;
using System.Collections.Generic;

namespace BribeZa
{
    class Radio
    {
        /// <summary>
        /// Logical message kinds a caller asks Send for. Their values are not the wire codes.
        /// </summary>
        public enum MsgType
        {
            Ping = 0,
            IpMskGwPort = 1,
            CosterActivate = 2,
            CosterNumberSending = 3,
            CosterCall = 4,
            WlaTimeoutSetting = 5,
            WlaDevInfo = 6,
            WlaChannel = 7
        }

        /// <summary>
        /// Numeric MSG codes written into outgoing messages, one for each MsgType member.
        /// </summary>
        public enum MsgSendCode
        {
            Ping = 26,
            IpMskGwPort = 50,
            CosterActivate = 31,
            CosterNumberSending = 34,
            CosterCall = 1,
            WlaTimeoutSetting = 51,
            WlaDevInfo = 16,
            WlaChannel = 70
        }

        /// <summary>
        /// Codes seen in incoming messages. Some numbers coincide with send codes for different
        /// meanings, for example 31 is both CosterActivate sent and CosterRecvConfirm received.
        /// </summary>
        public enum MsgRecvCode
        {
            CosterOn = 32,
            CosterRecvConfirm = 31,
            CosterOff = 33,
            WlaPing = 26,
            CosterNumberSending = 34,
            CosterCall = 1,

            WlaDevInfo = 16,
            WlaChannel = 70
        }

        private static WlaConnector sWorker;
        private static WlaRepeater sRepeater;
        /// <summary>
        /// Shared, unlocked counters kept across all calls. They start at 0, so the first ids
        /// issued are 1.
        /// </summary>
        private static int sMidCounter = 0;
        private static int sPidCounter = 0;
        public static void init(WlaConnector w, WlaRepeater r)
        {
            sWorker = w;
            sRepeater = r;
        }

        public static int nextPid()
        {
            // Counts 1 to 7 and then wraps to 0, giving the sequence 1, 2, …, 7, 0, 1, …
            sPidCounter = sPidCounter < 7 ? ++sPidCounter : 0;
            return sPidCounter;
        }

        /// <summary>
        /// Returns the message id given to the message. data is read only for the coster kinds and
        /// WlaTimeoutSetting. Those kinds need the noted key, and its value must parse as an
        /// integer.
        /// </summary>
        public static int Send(MsgType type, Dictionary<string, string> data = null)
        {
            Message msg = new Message();
            // Runs 1 to 4095, then 0, then starts again. Every call advances it, even when a case
            // below overrides MID.
            sMidCounter = sMidCounter < 4095 ? ++sMidCounter : 0;
            msg.MID = sMidCounter;
            switch (type)
            {
                case MsgType.Ping:
                    {
                        msg.MSG = (int)MsgSendCode.Ping;
                        break;
                    }
                case MsgType.WlaDevInfo:
                    {
                        msg.MSG = (int)MsgSendCode.WlaDevInfo;
                        break;
                    }
                case MsgType.WlaChannel:
                    {
                        msg.MSG = (int)MsgSendCode.WlaChannel;
                        break;
                    }
                case MsgType.IpMskGwPort:
                    {
                        msg.MSG = (int)MsgSendCode.IpMskGwPort;
                        break;
                    }
                case MsgType.CosterActivate:
                    {
                        msg.MSG = (int)MsgSendCode.CosterActivate;
                        msg.REQ = 0;
                        msg.ACK_MSG = (int)MsgRecvCode.CosterOn;
                        msg.SRC_CL = 6;
                        msg.SRC_AD = 1;
                        msg.DST_CL = 5;
                        // A missing key raises a FormatException before anything is sent. A null
                        // data raises a NullReferenceException here instead.
                        if (!data.ContainsKey("DST_AD")) throw new FormatException("Данные пакета не содержат поле DST_AD");
                        msg.R_GRP = Settings.sGlobalSettings.radio_group;
                        msg.DST_AD = Int32.Parse(data["DST_AD"]);
                        msg.PID = nextPid();
                        msg.CHR_N = Settings.sGlobalSettings.charger_number;
                        msg.DAT = Settings.sGlobalSettings.charger_number;
                        break;
                    }
                case MsgType.CosterNumberSending:
                    {
                        msg.MSG = (int)MsgSendCode.CosterNumberSending;
                        msg.REQ = 1;
                        msg.SRC_CL = 6;
                        msg.DST_CL = 5;
                        msg.SRC_AD = 1;
                        if (!data.ContainsKey("DST_AD")) throw new FormatException("Данные пакета не содержат поле DST_AD");
                        msg.DST_AD = Int32.Parse(data["DST_AD"]);
                        msg.PID = nextPid();
                        msg.CHR_N = Settings.sGlobalSettings.charger_number;
                        msg.DAT = Settings.sGlobalSettings.charger_number;
                        msg.R_GRP = Settings.sGlobalSettings.radio_group;
                        break;
                    }
                case MsgType.CosterCall:
                    {
                        msg.MSG = (int)MsgSendCode.CosterCall;
                        msg.REQ = 1;
                        msg.SRC_CL = 6;
                        msg.DST_CL = 5;
                        msg.SRC_AD = 1;
                        if (!data.ContainsKey("DST_AD")) throw new FormatException("Данные пакета не содержат поле DST_AD");
                        msg.DST_AD = Int32.Parse(data["DST_AD"]);
                        msg.PID = nextPid();
                        msg.CHR_N = Settings.sGlobalSettings.charger_number;
                        msg.DAT = Settings.sGlobalSettings.charger_number;
                        msg.R_GRP = Settings.sGlobalSettings.radio_group;
                        break;
                    }
                case MsgType.WlaTimeoutSetting: 
                    {
                        msg.MSG = (int)MsgSendCode.WlaTimeoutSetting;
                        msg.REQ = 1;
                        msg.SRC_CL = 1;
                        // This kind always carries message id 1, so Send returns 1 for it,
                        // although the shared counter has still moved on.
                        msg.MID = 1;
                        if (!data.ContainsKey("N_TO_N")) throw new FormatException("Данные пакета не содержат поле N_TO_N");
                        msg.N_TO_N = Int32.Parse(data["N_TO_N"]);
                        break;
                    }
            }
            // Before init has supplied a connector, nothing goes to the connector queue, and no
            // error is raised.
            if (sWorker != null)
            {
                Log.TraceInfo($"ПомещаетсяВОчередьБпа, ТИП: {msg.MSG}"
                    + (msg.ACK_MSG > 0 ? $"/ПОДТИП: {msg.ACK_MSG}" : "") + $", КОСТЕР: {msg.DST_AD}");
                sWorker.addToQueue(PacketParser.createPacket(msg));
                // A CosterCall is queued twice in a row with identical content and the same ids.
                if (msg.MSG == (int)MsgSendCode.CosterCall)
                {
                    Log.TraceInfo($"ПомещаетсяВОчередьБпа, ТИП: {msg.MSG}"
                        + (msg.ACK_MSG > 0 ? $"/ПОДТИП: {msg.ACK_MSG}" : "") + $", КОСТЕР: {msg.DST_AD}");
                    sWorker.addToQueue(PacketParser.createPacket(msg));
                }
            }
            // When this mode is on, init must have supplied a repeater. The message object is
            // passed on, not the framed bytes, and CosterCall is again sent twice.
            if (Settings.sGlobalSettings.slave_repeater_mode)
            {
                Log.TraceInfo($"ПомещаетсяВОчередьВедомого, ТИП: {msg.MSG}"
                    + (msg.ACK_MSG > 0 ? $"/ПОДТИП: {msg.ACK_MSG}" : "") + $", КОСТЕР: {msg.DST_AD}");
                sRepeater.SendToRepeater(msg);
                if (msg.MSG == (int)MsgSendCode.CosterCall)
                {
                    Log.TraceInfo($"ПомещаетсяВОчередьВедомого, ТИП: {msg.MSG}"
                        + (msg.ACK_MSG > 0 ? $"/ПОДТИП: {msg.ACK_MSG}" : "") + $", КОСТЕР: {msg.DST_AD}");
                    sRepeater.SendToRepeater(msg);
                }
            }
            
            return msg.MID;
        }

        /// <summary>
        /// Frames a message exactly as given, keeping its MID and other fields. It is not sent to
        /// the repeater.
        /// </summary>
        public static void SendReadyMsg(Message msg)
        {
            if (sWorker != null)
            {
                sWorker.addToQueue(PacketParser.createPacket(msg));
            }
        }

        /// <summary>
        /// Queues already-framed bytes unchanged.
        /// </summary>
        public static void SendPacket(byte[] packet)
        {
            if (sWorker != null)
            {
                sWorker.addToQueue(packet);
            }
        }

        /// <summary>
        /// Only the three coster names are recognised. Any other string, null included, becomes
        /// Ping.
        /// </summary>
        public static MsgType StringToType(string stringType)
        {
            switch (stringType)
            {
                case "CosterActivate":
                    {
                        return MsgType.CosterActivate;
                    }
                case "CosterNumberSending":
                    {
                        return MsgType.CosterNumberSending;
                    }
                case "CosterCall":
                    {
                        return MsgType.CosterCall;
                    }
                default:
                    {
                        return MsgType.Ping;
                    }
            }
        }
    }
}
