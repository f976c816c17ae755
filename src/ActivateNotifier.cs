/*
 * Sends a coster activation message over the radio and resends it until a confirmation matching
 * one of its message ids arrives or the item exceeds the retry limit. NotifyCoster sends once,
 * records the returned MID and queues an AlertItem. The Work loop, started by the constructor,
 * resends overdue items every 250 ms and reports failures, while ProcessMessage reports success
 * and clears all pending state. The sort flag gates both sending and matching and starts false, so
 * one of the activation toggles must set it first. The pending list and the MID set are shared
 * with the worker thread under mDataMutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Notifier;
using BribeZa;


namespace BribeZa
{
    class ActivateNotifier : CosterNotifier
    {
        /// <summary>
        /// Cleared by ProcessMessage when it accepts a confirmation, so after one success
        /// NotifyCoster sends nothing until SortMessages(true) runs again.
        /// </summary>
        public bool sort;

        /// <summary>
        /// NotifyCoster sends only while this is at most 3; both activation toggles reset it to
        /// zero.
        /// </summary>
        public int count_attempts_to_link_coster;

        //Идентификаторы отправленных сообщений о приведении в рабочее состояние
        private HashSet<int> mSendedMsgIds = new HashSet<int>();

        /// <summary>
        /// The worker starts here, so Delivered and NotDelivered handlers must be attached before
        /// the first NotifyCoster call queues an item.
        /// </summary>
        public ActivateNotifier()
        {
            DoWork += new DoWorkEventHandler(Work);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
            RunWorkerAsync();
        }

        public void ActivateControlActivateCoster()
        {
            SortMessages(true);
            count_attempts_to_link_coster = 0;
        }

        public void DeactivateControlActivateCoster()
        {
            SortMessages(false);
            count_attempts_to_link_coster = 0;
        }


        /// <summary>
        /// The new item starts at countRetrains 1, counting this send, and its timestamp is what
        /// Work compares with coster_answer_waiting.
        /// </summary>
        public override void NotifyCoster(int costerId)
        {
            if (sort && count_attempts_to_link_coster <= 3)
            {
                Dictionary<String, String> rParams = new Dictionary<string, string>();
                rParams["DST_AD"] = costerId.ToString();

                Log.TraceInfo($"ОтправляетсяОтветАктивацияКостера, ТИП: {(int)Radio.MsgType.CosterActivate}, КОСТЕР: {rParams["DST_AD"]}", 30);
                int mid = Radio.Send(Radio.MsgType.CosterActivate, rParams);

                mDataMutex.WaitOne();
                mSendedMsgIds.Add(mid);
                long now = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
                mAlertCosters.Add(new AlertItem(costerId, now, 1));
                mDataMutex.ReleaseMutex();
            }
            
        }

        public override void Completed(object sender, RunWorkerCompletedEventArgs e)
        {

            Log.TraceInfo(" + МодульАктивацииКостер остановка");

        }

        public override void ProcessMessage(Message msg)
        {
            mDataMutex.WaitOne();
            try
            {
                // With nothing pending the message is ignored; the return still passes through
                // finally, which releases the mutex.
                if (mAlertCosters.Count == 0 || mSendedMsgIds.Count == 0)
                    return;

                if ((int)Radio.MsgRecvCode.CosterRecvConfirm == msg.MSG && sort && mSendedMsgIds.Contains(msg.MID))
                {
                    sort = false;

                    Log.TraceInfo($" + ПринятоПодтверждениеОтправкиОтветаАктивацияКостера, ТИП: {msg.MSG}, КОСТЕР: {mAlertCosters[0].addr}", 40);
                    // The reported address is the first queued item, not one found by MID.
                    // ResetCosters takes mDataMutex again, which succeeds because a Mutex is
                    // reentrant for its owning thread.
                    Delivered(mAlertCosters[0].addr);
                    ResetCosters();
                    mSendedMsgIds.Clear();
                }
            }
            finally
            {
                mDataMutex.ReleaseMutex();
            }
        }

        public int GetNotifiedId()
        {
            if (mAlertCosters.Count == 0)
                return 0;

            return mAlertCosters[0].addr;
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
                            // Example with coster_answer_waiting 1000 and coster_attach_retrains
                            // 3: the first send at t=0 has count 1, and resends near t=1000, 2000
                            // and 3000 raise it to 2, 3 and 4. In that same pass the loop below
                            // finds 4 > 3 and reports NotDelivered.
                            if (now - ai.lastAlert >= Settings.sGlobalSettings.coster_answer_waiting)
                            {
                                Dictionary<String, String> rParams = new Dictionary<string, string>();
                                rParams["DST_AD"] = ai.addr.ToString();

                                Log.TraceInfo($"ПовторОтправляетсяОтветАктивацияКостера, ТИП: {(int)Radio.MsgType.CosterActivate}, КОСТЕР: {rParams["DST_AD"]}, ПОПЫТКА: {ai.countRetrains}", 31);
                                int mid = Radio.Send(Radio.MsgType.CosterActivate, rParams);
                                mSendedMsgIds.Add(mid);

                                ai.lastAlert = now;
                                ai.countRetrains++;
                            }
                        }
                        foreach (AlertItem ai in mAlertCosters)
                        {
                            if (ai.countRetrains > Settings.sGlobalSettings.coster_attach_retrains)
                            {
                                Log.TraceInfo($" - НеПринятоПодтверждениеОтправкиОтветаАктивацияКостера, КОСТЕР: {ai.addr}, ПОПЫТКА: {ai.countRetrains}", 32);
                                NotDelivered(ai.addr);
                                // Clearing every MID means a late confirmation for any earlier
                                // send no longer matches.
                                mSendedMsgIds.Clear();
                            }
                        }
                        // Items are removed after the reporting loop because removing during a
                        // foreach over the same list would throw.
                        mAlertCosters.RemoveAll(item => item.countRetrains > Settings.sGlobalSettings.coster_attach_retrains);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceInfo(" - ИсключениеМодульАктивацииКостер \n" + ex.Message + " \n" + ex.StackTrace);
                    }

                    mDataMutex.ReleaseMutex();
                }

                System.Threading.Thread.Sleep(250);
            }
            
        }

        public void SortMessages(bool value)
        {
            if (value)
                sort = true;
            if (!value)
                sort = false;
        }

    }
}
