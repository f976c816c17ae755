/*
 * Drives reminders to the cashier: a repeating check that someone is signed in to the plugin, and
 * a three-step escalation after a bill that asks for a coaster to be lifted from the charging
 * station. StartControlActivateCosterAfterBillOrder starts the first one-shot timer. While
 * flag_show_notification is set, each timer warns again and starts the next one, and the third
 * reports the order as unbound and resets the state. CheckCurrentNumberOfAttempts moves the same
 * sequence one step ahead early. The timers are created in Work, so the worker must have run
 * before any of these methods are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace BribeZa
{
    public class LogInNotification : BackgroundWorker
    {
        private static System.Timers.Timer needToLogTimer;
        private static System.Timers.Timer needToCosterTimer1;
        private static System.Timers.Timer needToCosterTimer2;
        private static System.Timers.Timer needToCosterTimer3;

        /// <summary>
        /// Set while an escalation is running; the first two timer handlers do nothing once it is
        /// cleared.
        /// </summary>
        public bool flag_show_notification;
        /// <summary>
        /// Escalation step from 0 to 3, where 0 means idle.
        /// </summary>
        public int current_number_of_attempts;

        public LogInNotification()
        {
            // Unlike FrontNotifications, the constructor doesn't start the worker; RunWorkerAsync
            // has to be called for the timers to exist.
            DoWork += new DoWorkEventHandler(Work);
        }

        private void Work(object sender, DoWorkEventArgs e)
        {
            // Fires every 5 seconds, indefinitely, and queues an error whenever no local binding
            // exists.
            needToLogTimer = new System.Timers.Timer(5000);
            needToLogTimer.Elapsed += OnTimedEventNeedToLog;
            needToLogTimer.AutoReset = true;
            needToLogTimer.Enabled = true;

            // Each step waits TERM_FEEDBACK_TIMEOUT seconds; with 30 that is 30000 ms, so with no
            // response the final error comes about 90 seconds after the first warning.
            needToCosterTimer1 = new System.Timers.Timer(Settings.TERM_FEEDBACK_TIMEOUT * 1000);
            needToCosterTimer1.Elapsed += OnTimedEventCoster1;
            needToCosterTimer1.AutoReset = false;
            needToCosterTimer1.Enabled = false;

            needToCosterTimer2 = new System.Timers.Timer(Settings.TERM_FEEDBACK_TIMEOUT * 1000);
            needToCosterTimer2.Elapsed += OnTimedEventCoster2;
            needToCosterTimer2.AutoReset = false;
            needToCosterTimer2.Enabled = false;

            needToCosterTimer3 = new System.Timers.Timer(Settings.TERM_FEEDBACK_TIMEOUT * 1000);
            needToCosterTimer3.Elapsed += OnTimedEventCoster3;
            needToCosterTimer3.AutoReset = false;
            needToCosterTimer3.Enabled = false;
        }

        public void OnTimedEventNeedToLog(object source, ElapsedEventArgs e)
        {
            if (WaiterBindManager.GetLocalBind() == null)
            {
                FrontNotifications.Error("Необходимо войти в плагин DrateRia");
            }
        }
        /// <summary>
        /// Synchronized locks on the instance, so timer callbacks from the thread pool and calls
        /// from other code don't interleave.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DeactivateControlActivateCosterAfterBillOrder()
        {
            flag_show_notification = false;
            current_number_of_attempts = 0;
            needToCosterTimer1.Stop();
            needToCosterTimer2.Stop();
            needToCosterTimer3.Stop();
            Front.mUsedOrder = -1;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartControlActivateCosterAfterBillOrder()
        {
            FrontNotifications.Warning("Снимите костер с зарядочной станции.");
            flag_show_notification = true;
            needToCosterTimer1.Start();
            current_number_of_attempts = 1;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnTimedEventCoster1(object source, ElapsedEventArgs e)
        {
            if (flag_show_notification)
            {
                FrontNotifications.Warning("Снимите костер с зарядочной станции (2-я попытка).");
                needToCosterTimer2.Start();
                current_number_of_attempts = 2;
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnTimedEventCoster2(object source, ElapsedEventArgs e)
        {
            if (flag_show_notification)
            {
                FrontNotifications.Warning("Снимите костер с зарядочной станции (3-я попытка).");
                needToCosterTimer3.Start();
                current_number_of_attempts = 3;
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void OnTimedEventCoster3(object source, ElapsedEventArgs e)
        {
            // Unlike the first two steps, this one runs whatever flag_show_notification is.
            FrontNotifications.Error("Заказ " + Front.mUsedOrder.ToString()+ " не был привязан к костерам после 3-х попыток");

            // The order number is read here for the message, prevOrderNumber and both logs before
            // the deactivation below resets mUsedOrder to -1.
            Front.prevOrderNumber = Front.mUsedOrder;
            Log.TraceInfo(" - НеПривязанКостерКЗаказу, ЗАКАЗ: " + Front.mUsedOrder.ToString() + ", РАЗ: " + current_number_of_attempts, 60);
            Log.ActionsLog(" | " + DateTime.Now.ToString() + " | order = " + Front.mUsedOrder.ToString() + " | station = " + Settings.sGlobalSettings.charger_number.ToString() + " | tries = " + Settings.sGlobalSettings.coster_alert_retrains, "noneactivation", Front.GetCafeSignature());
            DeactivateControlActivateCosterAfterBillOrder();
            Front.mActivateNotifier.DeactivateControlActivateCoster();
            current_number_of_attempts = 0;
            if (Front.mSetForCheckingBinding.Contains(Front.mUsedOrder))
            {
                Front.mSetForCheckingBinding.Remove(Front.mUsedOrder);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void CheckCurrentNumberOfAttempts()
        {
            // Cases 1 and 2 stop the running timer before starting the next, so the pending elapse
            // doesn't fire as well; case 3 finishes at once, as the third timer would.
            switch (current_number_of_attempts)
            {
                case 0:
                    break;
                case 1:
                    if (flag_show_notification)
                    {
                        FrontNotifications.Warning("Снимите костер с зарядочной станции (2-я попытка).");
                        needToCosterTimer1.Stop();
                        needToCosterTimer2.Start();
                        current_number_of_attempts = 2;
                    }
                    break;
                case 2:
                    if (flag_show_notification)
                    {
                        FrontNotifications.Warning("Снимите костер с зарядочной станции (3-я попытка).");
                        needToCosterTimer2.Stop();
                        needToCosterTimer3.Start();
                        current_number_of_attempts = 3;
                    }
                    break;
                case 3:
                    FrontNotifications.Error("Заказ " + Front.mUsedOrder.ToString() + " не был привязан к костерам после 3-х попыток");
                    // Here prevOrderNumber and the pending-check set are updated before the
                    // deactivation resets mUsedOrder.
                    Front.prevOrderNumber = Front.mUsedOrder;
                    if (Front.mSetForCheckingBinding.Contains(Front.mUsedOrder))
                    {
                        Front.mSetForCheckingBinding.Remove(Front.mUsedOrder);
                    }
                    needToCosterTimer3.Stop();
                    DeactivateControlActivateCosterAfterBillOrder();
                    Front.mActivateNotifier.DeactivateControlActivateCoster();
                    current_number_of_attempts = 0;
                    break;
                default:
                    break;
            }
        }
    }
}
