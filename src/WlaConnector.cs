/*
 * A BackgroundWorker that keeps one TCP connection to the address and port in the global settings.
 * Work loops through connection lifetimes: connect retries until the socket is up, then each inner
 * pass may send a ping, may close the socket for silence, and calls ReadStream. ReadStream parses
 * the bytes that have arrived into messages, consumes ping replies and raises MsgReceived for the
 * rest, then calls WriteStream, which sends at most one queued packet. Other threads fill that
 * queue through addToQueue under a mutex. The connection flag and the disconnect-notify switch are
 * static and so shared by all instances.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using ObnoZa;

namespace BribeZa
{
    class WlaConnector : BackgroundWorker
    {
        public delegate void ReceiveHandler(Message msg);
        public delegate void NotificationHandler();
        public event ReceiveHandler MsgReceived;
        public event NotificationHandler WlaConnectionRefused;
        public event NotificationHandler WlaConnected;

        private static bool notifyDisconnect = true;
        private TcpClient client;
        private NetworkStream mStream;
        private Queue<byte[]> sendingQueue = new Queue<byte[]>();
        private Mutex mutexQueue = new Mutex();
        private static bool isConnected = false;
        /// <summary>
        /// Unix milliseconds of the last write and the last data seen; both feed the ping and
        /// timeout checks in Work.
        /// </summary>
        private long mLastSendTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
        private long mLastReceiveTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
        /// <summary>
        /// Pings sent since the last ping reply; ReadStream resets it when a reply arrives.
        /// </summary>
        private int counterIgnoredPing;
        private readonly int MAX_IGNORED_PING;
        private bool isActive = true;

        public WlaConnector()
        {
            DoWork += new DoWorkEventHandler(Work);
            ProgressChanged += new ProgressChangedEventHandler(WorkProgressChanged);
            RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
            // Integer division. Example: WLA_TIMEOUT 30 and WLA_MAX_PING_INTERVAL 10 give 30/10+1
            // = 4, so the link closes at the check after a fifth unanswered ping.
            MAX_IGNORED_PING = Settings.WLA_TIMEOUT / Settings.WLA_MAX_PING_INTERVAL + 1;
        }

        /// <summary>
        /// Resets the ping bookkeeping, so a new connection is not timed against silence from the
        /// previous one.
        /// </summary>
        public void initReconnectionParameters()
        {
            counterIgnoredPing = 0;
            mLastSendTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            mLastReceiveTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
        }

        public void addToQueue(byte[] msg)
        {
            // The worker thread's WriteStream uses the same queue, so every access goes through
            // mutexQueue.
            mutexQueue.WaitOne();
            sendingQueue.Enqueue(msg);
            mutexQueue.ReleaseMutex();
        }

        /// <summary>
        /// Returns false on any failure. The log and the refusal event fire only while
        /// notifyDisconnect is set, so EnableEventDisconnect(false) silences repeated retries.
        /// </summary>
        private bool TryConnect()
        {
            try
            {

                Log.TraceInfo(string.Format("ПодключаетсяБпа {0}:{1}@GR{2}",
                    Settings.sGlobalSettings.wla_ip,
                    Settings.sGlobalSettings.wla_port,
                    Settings.sGlobalSettings.radio_group+1));
                client.Connect(Settings.sGlobalSettings.wla_ip, Settings.sGlobalSettings.wla_port);
                isConnected = true;
                WlaConnected.Invoke();
                return true;
            }
            catch (Exception e)
            {
                if (notifyDisconnect)
                {
                    Log.TraceInfo(string.Format(" - ИсключениеПодключениеБпа {0}:{1} ",
                    Settings.sGlobalSettings.wla_ip,
                    Settings.sGlobalSettings.wla_port) + "\n" + e.Message + " \n" + e.StackTrace);
                    WlaConnectionRefused.Invoke();
                }
                return false;
            }
        }
        public static void EnableEventDisconnect(bool enable)
        {
            notifyDisconnect = enable;
        }

        /// <summary>
        /// Blocks until the socket connects and sleeps NET_RECONNECT_INTERVAL seconds after each
        /// attempt, the successful one included. It then sends the timeout setting.
        /// </summary>
        private void connect()
        {
            initReconnectionParameters();
            while (!client.Connected)
            {
                TryConnect();
                Thread.Sleep(Settings.NET_RECONNECT_INTERVAL * 1000);
            }
            Dictionary<string, string> additionalData = new Dictionary<string, string>();
            additionalData["N_TO_N"] = Settings.WLA_TIMEOUT.ToString();
            Radio.Send(Radio.MsgType.WlaTimeoutSetting, additionalData);
        }

        private void Work(object sender,
                DoWorkEventArgs e)
        {
            // Each outer pass is one connection lifetime; it ends with a new TcpClient, because a
            // closed one cannot connect again.
            if (client == null)
                client = new TcpClient();
            while (isActive)
            {
                connect();
                mStream = client.GetStream();

                // Device info and channel requests go out on every new connection.
                Radio.Send(Radio.MsgType.WlaDevInfo, null);
                Radio.Send(Radio.MsgType.WlaChannel, null);

                while (client.Connected)
                {
                    try
                    {
                        long timeNow = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
                        // A ping is due only when both the last send and the last receive are
                        // older than the interval, so traffic in either direction holds pings
                        // back.
                        if ((timeNow - mLastSendTimestamp) > (Settings.WLA_MAX_PING_INTERVAL * 1000) && (timeNow - mLastReceiveTimestamp) > (Settings.WLA_MAX_PING_INTERVAL * 1000))
                        {
                            Log.TraceInfo(string.Format("msNow - mLastSendTimestamp = {0}, WLA_PING_INTERVAL = {1}",
                                    (timeNow - mLastSendTimestamp),
                                    Settings.WLA_MAX_PING_INTERVAL));
                            // Example: with a 10 s interval and a 30 s timeout and no replies, a
                            // ping leaves about every 10 s, and the socket closes once 30 s have
                            // passed since data last arrived, unless the ignored-ping count trips
                            // first.
                            if (counterIgnoredPing > MAX_IGNORED_PING || (timeNow - mLastReceiveTimestamp) > (Settings.WLA_TIMEOUT * 1000))
                            {
                                Log.TraceInfo(string.Format("msNow - mLastReceiveTimestamp = {0}, WLA_TIMEOUT = {1}",
                                (timeNow - mLastReceiveTimestamp),
                                Settings.WLA_TIMEOUT));
                                Log.TraceInfo("ЗакрываетсяСоединениеБпа");
                                client.Close();
                                continue;
                            }
                            Radio.Send(Radio.MsgType.Ping, null);
                            mLastSendTimestamp = timeNow;
                            counterIgnoredPing++;
                        }
                        ReadStream();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are only logged, and the loop goes on while the socket stays
                        // connected.
                        Log.TraceInfo(" - ИсключениеОбменаСБпа \n" + ex.Message + " \n" + ex.StackTrace);
                    }
                }
                // Reached once the socket drops. Here the refusal event fires regardless of
                // notifyDisconnect, unlike in TryConnect.
                WlaConnectionRefused.Invoke();
                client.Close();
                isConnected = false;
                client = new TcpClient();
            }
            client.Close();
            e.Result = 0;
        }

        /// <summary>
        /// Static, so it reflects the last state set by any instance: true after TryConnect
        /// succeeds, false after the inner loop ends.
        /// </summary>
        public static bool connected()
        {
            return isConnected;
        }
        /// <summary>
        /// Does nothing on the read side when DataAvailable is false, so it does not block.
        /// </summary>
        private void ReadStream()
        {
            try
            {
                if (mStream.DataAvailable)
                {
                    /* WAIT RESPONCE FROM WLA_DEV */
                    mLastReceiveTimestamp = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();

                    // Drains everything already buffered in 256-byte reads, so one call may carry
                    // several packets, which ExtractJsonPackets returns as a list.
                    byte[] resp = new byte[256];
                    List<byte> data = new List<byte>();
                    int bytes = 0;

                    while (mStream.DataAvailable)
                    {
                        bytes = mStream.Read(resp, 0, resp.Length);
                        for (int i = 0; i < bytes; i++)
                            data.Add(resp[i]);
                    }

                    string respString = Encoding.UTF8.GetString(data.ToArray());

                    Log.TraceInfo(" + ПринятоОтБпа " + respString);

                    List<Message> messages = PacketParser.ExtractJsonPackets(data.ToArray());

                    foreach (Message message in messages)
                    {
                        Log.TraceInfo("message = " + Message.toJson(message));
                        if (message != null)
                        {
                            // A ping reply resets the ignored-ping count and is not passed on to
                            // MsgReceived subscribers.
                            if (message.MSG == (int)Radio.MsgRecvCode.WlaPing)
                            {
                                counterIgnoredPing = 0;
                            }
                            else
                            {
                                MsgReceived.Invoke(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceInfo(" - ИсключениеПриемаОтБпа \n" + ex.Message + " \n" + ex.StackTrace);
            }

            // Runs even after a read exception, so queued sends keep going out.
            WriteStream();
        }

        /// <summary>
        /// Sends only the head of the queue on each call. The head is dequeued only after Write
        /// returns, so a failed write leaves it queued for the next pass. The mutex is not held
        /// during the network write, so addToQueue is not blocked meanwhile.
        /// </summary>
        private void WriteStream()
        {
            long timeNow = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            if (sendingQueue.Count > 0)
            {
                mLastSendTimestamp = timeNow;
                try
                {
                    mutexQueue.WaitOne();
                    byte[] msg = sendingQueue.Peek();
                    mutexQueue.ReleaseMutex();
                    mStream.Write(msg, 0, msg.Length);
                    mutexQueue.WaitOne();
                    sendingQueue.Dequeue();
                    mutexQueue.ReleaseMutex();
                    Log.TraceInfo("ОтправляетсяНаБпа " + Encoding.UTF8.GetString(msg));
                }
                catch (Exception ex)
                {
                    Log.TraceInfo(" - ИсключениеОтправкиНаБпа \n" + ex.Message + " \n" + ex.StackTrace);
                }
            }
        }

        private void WorkProgressChanged(object sender,
            ProgressChangedEventArgs e)
        {
        }

        private void Completed(object sender,
            RunWorkerCompletedEventArgs e)
        {
            Log.TraceInfo(" + МодульБпа остановка");
        }
    }
}
