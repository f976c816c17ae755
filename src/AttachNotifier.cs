/*
 * Sends a coster number to a coster over the radio and resends it until the coster confirms or the
 * retry limit is exceeded. NotifyCoster normalizes the id, sends once and queues an AlertItem. The
 * Work loop, started by the constructor, resends overdue items every 250 ms. ProcessMessage
 * accepts a confirmation only for this radio group and charger, and only from the coster currently
 * being attached. Success and failure both clear every pending item.
 */
using Notifier;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace BribeZa
{
    class AttachNotifier : CosterNotifier
    {
        /// <summary>
        /// Normalized id of the coster awaiting confirmation; -1 means none, which makes
        /// ProcessMessage ignore any confirmation.
        /// </summary>
        int mCurrentAttachingId = -1;

        public AttachNotifier() {            
            DoWork += new DoWorkEventHandler(Work);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
            RunWorkerAsync();
        
        }


        public override void Completed(object sender, RunWorkerCompletedEventArgs e)
        {

            Log.TraceInfo(" + МодульПривязкиКостер остановка");

        }

        public override void NotifyCoster(int costerId)
        {

            Dictionary<String, String> rParams = new Dictionary<string, string>();
            // The normalized number is used for the send, for mCurrentAttachingId and for the
            // queued item, so the confirmation's SRC_AD must equal the normalized value.
            costerId = Front.NormalizeOrderNumber(costerId);
            rParams["DST_AD"] = costerId.ToString();

            Log.TraceInfo($"ОтправляетсяСменаАдресаКостера, ТИП: {(int)Radio.MsgType.CosterNumberSending}, КОСТЕР: {rParams["DST_AD"]}", 60);
            int mid = Radio.Send(Radio.MsgType.CosterNumberSending, rParams);

            mCurrentAttachingId = costerId;

            mDataMutex.WaitOne();
            long now = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            mAlertCosters.Add(new AlertItem(costerId, now, 1));
            mDataMutex.ReleaseMutex();
        }

        public override void ProcessMessage(Message msg)
        {
            // A negative CHR_N means the charger number is taken from DAT instead.
            int charger = msg.CHR_N;
            if (msg.CHR_N < 0)
            {
                charger = msg.DAT;
            }

            // Messages for another radio group or charger are dropped before mDataMutex is taken.
            if (Settings.sGlobalSettings.radio_group != msg.R_GRP || Settings.sGlobalSettings.charger_number != charger)
            {
                return;
            }

            mDataMutex.WaitOne();
            try
            {
                if (mAlertCosters.Count == 0)
                    return;

                // Requires a confirmation that acknowledges a number-sending message and comes
                // from the coster being attached. Resetting mCurrentAttachingId makes duplicates
                // of that confirmation fall through.
                if ((int)Radio.MsgRecvCode.CosterNumberSending == msg.ACK_MSG && (int)Radio.MsgRecvCode.CosterRecvConfirm == msg.MSG && msg.SRC_AD == mCurrentAttachingId)
                {
                    mCurrentAttachingId = -1;

                    Log.TraceInfo($" + ПринятОтветСменаАдресаКостера, ТИП: {msg.MSG}/ПОДТИП: {msg.ACK_MSG}, КОСТЕР: {msg.SRC_AD}, ЗАРЯДКА: {charger}", 70);
                    Delivered(mAlertCosters[0].addr);
                    ResetCosters();
                }
            }
            finally
            {
                mDataMutex.ReleaseMutex();
            }
        }

        private void Work(object sender, DoWorkEventArgs e)
        {
            while (isActive)
            {
                if (mAlertCosters.Count > 0)
                {
                    mDataMutex.WaitOne();

                    try
                    {
                        long now = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
                        foreach (AlertItem ai in mAlertCosters)
                        {
                            // An item is resent only after more than coster_answer_waiting ms and
                            // while countRetrains is at most coster_attach_retrains. With a limit
                            // of 3, counts 1, 2 and 3 each allow one resend, and the resend that
                            // raises the count to 4 is followed at once by the failure branch
                            // below.
                            if (now - ai.lastAlert > Settings.sGlobalSettings.coster_answer_waiting && ai.countRetrains <= Settings.sGlobalSettings.coster_attach_retrains)
                            {

                                Dictionary<String, String> rParams = new Dictionary<string, string>();
                                rParams["DST_AD"] = ai.addr.ToString();

                                Log.TraceInfo($"ПовторОтправляетсяСменаАдресаКостера, ТИП: {(int)Radio.MsgType.CosterNumberSending}, КОСТЕР: {rParams["DST_AD"]}, ПОПЫТКА: {ai.countRetrains}", 61);
                                int mid = Radio.Send(Radio.MsgType.CosterNumberSending, rParams);

                                ai.lastAlert = now;
                                ai.countRetrains++;
                            }

                            if (ai.countRetrains > Settings.sGlobalSettings.coster_attach_retrains)
                            {
                                Log.log("Костер " + ai.addr + " не привязан за " + Settings.sGlobalSettings.coster_attach_retrains + " попыток отправки", "error");

                                Log.TraceInfo($" - НеПринятОтветСменаАдресаКостера, КОСТЕР: {ai.addr}, ПОПЫТКА: {ai.countRetrains - 1}", 62);
                                NotDelivered(ai.addr);
                                // ResetCosters clears the list being enumerated, and break leaves
                                // the foreach before its next step, which would otherwise throw on
                                // the modified list. The nested mutex acquisition succeeds because
                                // Mutex is reentrant for its owner.
                                ResetCosters();
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.TraceInfo(" - ИсключениеМодульПривязкиКостер \n" + ex.Message + " \n" + ex.StackTrace);
                    }

                    mDataMutex.ReleaseMutex();
                }

                System.Threading.Thread.Sleep(250);
            }
        }
    }
}
