/*
 * Queues user-facing messages from any thread and shows them on the POS screen one at a time from
 * a background worker. Error, Notification and Warning only add to the shared static queue, under
 * a lock. The constructor starts the worker, whose loop takes at most one message per configured
 * timeout interval and hands it to Show, which picks the plugin API call by message type. Messages
 * queued before any instance exists wait until one is constructed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace BribeZa
{
    /*
     *  Занимается уведомлениями пользователя через интерфейс IIko.
     */

    class FrontNotifications : BackgroundWorker
    {
        /// <summary>
        /// Pairs a text with its severity; inside this class it hides the namespace-level Message
        /// type.
        /// </summary>
        private class Message
        {
            public Message(string text, LogType type)
            {
                Text = text;
                Type = type;
            }

            public string Text { get; set; }
            public LogType Type { get; set; }
        }

        private static Queue<Message> sQueue = new Queue<Message>();
        /// <summary>
        /// Unix-millisecond time of the last shown message; because it starts at type
        /// initialization, even the first message waits one full timeout.
        /// </summary>
        private static long sLastShow = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();

        public static void Error(string message)
        {
            lock (sQueue)
            {
                sQueue.Enqueue(new Message(message, LogType.Err));
            }
        }

        public static void Notification(string message)
        {
            lock (sQueue)
            {
                sQueue.Enqueue(new Message(message, LogType.Info));
            }
        }

        public static void Warning(string message)
        {
            lock (sQueue)
            {
                sQueue.Enqueue(new Message(message, LogType.Warn));
            }
        }

        public FrontNotifications()
        {
            // The handlers are attached before RunWorkerAsync, so Work starts on the worker thread
            // as soon as the object is built.
            DoWork += new DoWorkEventHandler(Work);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
            RunWorkerAsync();
        }

        private void Work(object sender, DoWorkEventArgs e)
        {
            Log.TraceInfo("СтартуетМодульНапоминанийКассы");
            while (true)
            {
                try
                {
                    long current = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
                    // Example: with iiko_message_timeout 5 a message is shown only once more than
                    // 5000 ms have passed since the previous one, so three queued messages appear
                    // about five seconds apart.
                    if (sQueue.Count > 0 && current - sLastShow > Settings.sGlobalSettings.iiko_message_timeout * 1000)
                    {
                        Message msg;
                        lock (sQueue)
                        {
                            msg = sQueue.Dequeue();
                        }
                        Show(msg);
                        sLastShow = current;
                    }
                    // The 50 ms pause keeps the polling loop from spinning; any exception is
                    // traced and the loop carries on.
                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Log.TraceInfo($" - ИсключениеМодульНапоминанияКассы \n" + ex.Message + " \n" + ex.StackTrace);
                }
            }
        }

        public void Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            Log.TraceInfo($" + ОстановленМодульНапоминанияКассы");
        }

        private void Show(Message msg)
        {
            switch (msg.Type)
            {
                case LogType.Info:
                    PluginContext.Operations.AddNotificationMessage(msg.Text, Settings.PLUGIN_NAME, TimeSpan.FromSeconds(Settings.sGlobalSettings.iiko_message_timeout));
                    break;
                case LogType.Err:
                    PluginContext.Operations.AddErrorMessage(msg.Text, Settings.PLUGIN_NAME, TimeSpan.FromSeconds(Settings.sGlobalSettings.iiko_message_timeout));
                    break;
                case LogType.Warn:
                    // Warnings stay on screen for a fixed 3 seconds, while notifications and
                    // errors stay for the configured timeout.
                    PluginContext.Operations.AddWarningMessage(msg.Text, Settings.PLUGIN_NAME, TimeSpan.FromSeconds(3));
                    break;
            }
        }
    }
}
