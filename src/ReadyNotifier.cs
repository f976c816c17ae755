/*
 * Sends "order ready" calls to coster devices and keeps retrying them until each one is confirmed
 * or its retries run out. NotifyCoster sends the first call and adds a pending entry.
 * ProcessMessage removes the entry and reports delivery when a matching confirmation arrives. A
 * loop started by the constructor resends overdue calls and reports failure for entries past the
 * retry limit. Every access to the pending list is guarded by the shared mutex, because calls and
 * replies come from other threads than the loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace BribeZa
{
    class ReadyNotifier : Notifier.CosterNotifier
    {
        /// <summary>
        /// The new entry is stamped with the current time in milliseconds. This is the moment the
        /// loop measures its resend wait from.
        /// </summary>
        public override void NotifyCoster(int addr)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            data["DST_AD"] = addr.ToString();
            Log.TraceInfo($"ОтправляетсяВызовКостер, ТИП: {(int)Radio.MsgSendCode.CosterCall}, КОСТЕР: {data["DST_AD"]}", 110);
            Radio.Send(Radio.MsgType.CosterCall, data);
            mDataMutex.WaitOne();
            long now = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            mAlertCosters.Add(new Notifier.AlertItem(addr, now, 1));
            mDataMutex.ReleaseMutex();
        }

        public override void ProcessMessage(Message msg)
        {
            Log.TraceInfo("msg = " + Message.toJson(msg));
            int CHR_N = msg.CHR_N;
            // A negative CHR_N means the charger number is carried in DAT.
            if (msg.CHR_N < 0) CHR_N = msg.DAT;
            //При настройке на один радиоканал:
            if (Settings.sGlobalSettings.radio_group != msg.R_GRP || Settings.sGlobalSettings.charger_number != CHR_N) return;
            mDataMutex.WaitOne();
            // A confirmation is a message whose MSG is 31 and whose ACK_MSG is 1, coming from a
            // coster that is still pending. Every entry for that address is removed before
            // Delivered is reported.
            if ((int)Radio.MsgRecvCode.CosterCall == msg.ACK_MSG && (int)Radio.MsgSendCode.CosterActivate == msg.MSG && mAlertCosters.Find(item => item.addr == msg.SRC_AD) != null) 
            {
                Log.log("Костер " + msg.SRC_AD + " получил оповещение о готовности заказа", "info");
                mAlertCosters.RemoveAll(item => item.addr == msg.SRC_AD);
                Delivered(msg.SRC_AD);
            }
            mDataMutex.ReleaseMutex();
        }

        /// <summary>
        /// The loop starts as soon as the object is built. It runs until isActive turns false.
        /// </summary>
        public ReadyNotifier() 
        {
            DoWork += work;
            RunWorkerCompleted += Completed;
            RunWorkerAsync();
        }
        public override void Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.TraceInfo($" + МодульВызоваКостер остановка");
        }

        /// <summary>
        /// With the default settings (a wait of 8000 ms and a limit of 8), the first call sets the
        /// count to 1. Each resend at least 8 s after the previous try adds one. The 8th resend,
        /// about 64 s in, brings the count to 9, so NotDelivered is reported and the entry is
        /// dropped in that same pass.
        /// </summary>
        private void work(object sender, DoWorkEventArgs e)
        {
            while (isActive)
            {
                if (mAlertCosters.Count > 0)
                {
                    mDataMutex.WaitOne();
                    try
                    {
                        long now = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
                        foreach (var item in mAlertCosters)
                        {
                            if (now - item.lastAlert >= Settings.sGlobalSettings.coster_answer_waiting)
                            {
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                data["DST_AD"] = item.addr.ToString();
                                Log.TraceInfo($"ПовторОтправляетсяВызовКостер, ТИП: {(int)Radio.MsgSendCode.CosterCall}, КОСТЕР: {data["DST_AD"]}, ПОПЫТКА: {item.countRetrains}", 111);
                                Radio.Send(Radio.MsgType.CosterCall, data);
                                item.lastAlert = now;
                                item.countRetrains++;
                            }
                        }
                        foreach (var item in mAlertCosters)
                        {
                            if (item.countRetrains > Settings.sGlobalSettings.coster_alert_retrains)
                            {
                                NotDelivered(item.addr);
                            }
                        }
                        mAlertCosters.RemoveAll(item => item.countRetrains > Settings.sGlobalSettings.coster_alert_retrains);

                        // This pause happens while the mutex is still held, so confirmations wait
                        // for it. The 250 ms pause below runs unlocked.
                        Thread.Sleep(100);
                    }
                    catch (Exception exc)
                    {
                        Log.TraceInfo(" - ИсключениеМодульВызоваКостер \n" + exc.Message + " \n" + exc.StackTrace);
                    }
                    mDataMutex.ReleaseMutex();
                }
                Thread.Sleep(250);
            }
        }
    }

}
