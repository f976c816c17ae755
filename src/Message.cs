/*
 * Data object for JSON messages with capitalised field names. fromJson fills it through
 * JavaScriptSerializer. toJson writes only the integer fields that differ from the -1 "unset"
 * default, plus RES for bind requests, spliced in as a separately serialized value. SRC_IP,
 * GTW_IP, N_MSK, DEV_TYPE, DEV_VER, IP_P_N, DEV_VAR, WLA_TRANSP_MODE and CH are never written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace BribeZa
{
    public class Message
    {
        /// <summary>
        /// -1 marks a field as absent; toJson leaves such fields out, and keys missing from parsed
        /// JSON keep -1.
        /// </summary>
        public int REQ { get; set; } = -1;
        public int MSG { get; set; } = -1;
        public int R_GRP { get; set; } = -1;
        public int SRC_CL { get; set; } = -1;
        public string SRC_IP { get; set; }
        public string GTW_IP { get; set; }
        public int DST_CL { get; set; } = -1;
        public int SRC_AD { get; set; } = -1;
        public int DST_AD { get; set; } = -1;
        public int DAT { get; set; } = -1;
        public int PID { get; set; } = -1;
        public int MID { get; set; } = -1;
        public int IP_P_N { get; set; } = -1;
        public int ACK_MSG { get; set; } = -1;
        public int CHR_N { get; set; } = -1;
        public int N_TO_N { get; set; } = -1;
        public string N_MSK { get; set; }

        public string RES { get; set; }

        public int DEV_VAR { get; set; } = -1;
        public string DEV_TYPE { get; set; }
        public string DEV_VER { get; set; }
        /// <summary>
        /// These two have no -1 default, so they are 0 when absent.
        /// </summary>
        public int WLA_TRANSP_MODE { get; set; }
        public int CH { get; set; }

        /// <summary>
        /// Created on first use and shared by both methods.
        /// </summary>
        private static JavaScriptSerializer mSerializer;

        public static Message fromJson(string json)
        {
            if (mSerializer == null)
                mSerializer = new JavaScriptSerializer();
            return mSerializer.Deserialize<Message>(json);
        }

        public static string toJson(Message msg)
        {
            if (mSerializer == null)
                mSerializer = new JavaScriptSerializer();
            Dictionary<string, int> dict = new Dictionary<string, int>();
            if (msg.REQ != -1)
                dict["REQ"] = msg.REQ;
            if (msg.MSG != -1)
                dict["MSG"] = msg.MSG;
            if (msg.R_GRP != -1)
                dict["R_GRP"] = msg.R_GRP;
            if (msg.SRC_CL != -1)
                dict["SRC_CL"] = msg.SRC_CL;
            if (msg.DST_CL != -1)
                dict["DST_CL"] = msg.DST_CL;
            if (msg.SRC_AD != -1)
                dict["SRC_AD"] = msg.SRC_AD;
            if (msg.DST_AD != -1)
                dict["DST_AD"] = msg.DST_AD;
            if (msg.DAT != -1)
                dict["DAT"] = msg.DAT;
            if (msg.PID != -1)
                dict["PID"] = msg.PID;
            if (msg.MID != -1)
                dict["MID"] = msg.MID;
            if (msg.N_TO_N != -1)
                dict["N_TO_N"] = msg.N_TO_N;
            if (msg.ACK_MSG != -1)
                dict["ACK_MSG"] = msg.ACK_MSG;
            if (msg.CHR_N != -1)
                dict["CHR_N"] = msg.CHR_N;
            // RES is a string, but the dictionary holds ints, so a placeholder 7 is added and the
            // text is cut right after "RES": and replaced by the serialized string and a closing
            // brace. resIndex points at the R; adding 5 skips R, E, S, the closing quote and the
            // colon. Example: with RES "abc", the ending ,"RES":7} becomes ,"RES":"abc"}.
            if (msg.RES != null && msg.REQ == Settings.BIND_MSG_REQ)
            {
                dict["RES"] = 7;
                string query = mSerializer.Serialize(dict);
                int resIndex = query.IndexOf("RES");
                int quoteIndex = resIndex + 5;
                string cutted_query = query.Substring(0, quoteIndex);
                cutted_query += mSerializer.Serialize(msg.RES);
                return cutted_query + "}";
            }
            return mSerializer.Serialize(dict);
        }
    }
}
