/*
 * Decides whether a message is passed on to the repeater. Messages for this charger, pings and
 * other radio groups are refused, and -1 counts as a missing value.
 */
namespace BribeZa
{
    class RepeaterFilter
    {
        public static bool Validate(Message msg)
        {
            int CHR_N = msg.CHR_N;
            if (msg.CHR_N < 0) CHR_N = msg.DAT;
            if (CHR_N != -1 && CHR_N == Settings.sGlobalSettings.charger_number) return false;
            if (msg.MSG != -1 && msg.MSG == (int)Radio.MsgSendCode.Ping) return false;
            if (msg.R_GRP != -1 && msg.R_GRP != Settings.sGlobalSettings.radio_group) return false;
            return true;
        }
    }
}
