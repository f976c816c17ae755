/*
 * Base for the radio notifiers: a BackgroundWorker holding pending AlertItems under mDataMutex,
 * with events through which subclasses report delivery or failure. isActive keeps each subclass
 * Work loop running until Stop clears it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace Notifier
{
    abstract class CosterNotifier : BackgroundWorker
    {
        public delegate void NotificationHandler(int destId);
        public event NotificationHandler NotificationNotDelivered;
        public event NotificationHandler NotificationDelivered;

        public List<AlertItem> mAlertCosters = new List<AlertItem>();


        public Mutex mDataMutex = new Mutex();


        public bool isActive = true;



        /// <summary>
        /// Subclasses call this while already holding mDataMutex, which works because the owning
        /// thread may acquire a Mutex again.
        /// </summary>
        public void ResetCosters()
        {

            mDataMutex.WaitOne();
            mAlertCosters.Clear();
            mDataMutex.ReleaseMutex();
        }

        public void CancelNotify(int costerId)
        {
            mDataMutex.WaitOne();
            mAlertCosters.RemoveAll(item => item.addr == costerId);
            mDataMutex.ReleaseMutex();

        }

        public void Stop()
        {
            isActive = false;
        }

        public bool HasNotified() {
            return mAlertCosters.Count != 0;
        }

        public void NotDelivered(int destId)
        {
            // Invoke on an event with no subscriber throws NullReferenceException, so a handler
            // must be attached before any outcome is reported.
            NotificationNotDelivered.Invoke(destId);
        }

        public void Delivered(int destId)
        {
            NotificationDelivered.Invoke(destId);
        }

        public abstract void NotifyCoster(int costerId);
        public abstract void ProcessMessage(BribeZa.Message msg);
        public abstract void Completed(object sender, RunWorkerCompletedEventArgs e);


    }

    class AlertItem
    {
        public int addr { get; set; }
        /// <summary>
        /// Unix time in milliseconds of the latest send; countRetrains counts sends, including the
        /// first.
        /// </summary>
        public long lastAlert { get; set; }
		public int countRetrains { get; set; }

		public AlertItem(int addr, long lastAlert, int countRetrains)
        {
            this.addr = addr;
            this.lastAlert = lastAlert;
            this.countRetrains = countRetrains;
        }
    }


}
