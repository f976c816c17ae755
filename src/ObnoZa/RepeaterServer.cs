/*
 * Accepts TCP connections from slave nodes, or opens them with AddDevice, and relays JSON messages
 * between this node and all of them. Connections are kept in mClients, keyed by remote IP under
 * mClientsMutex, and outgoing messages wait in mSendQueue under mQueueMutex. Every 250 ms Work
 * accepts pending connections, and every SLAVE_PLUGINS_PING_INTERVAL / 3 ms it queues a ping and
 * removes disconnected clients. It then takes at most one queued message, reads each client's
 * incoming data, raises MsgReceived with that client's IP and writes the message to every
 * connected client. RepeatMsg feeds the queue with messages that pass RepeaterFilter.Validate.
 */
using Notifier;
using BribeZa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace ObnoZa
{
    class RepeaterServer : BackgroundWorker
    {
        public delegate void ReceiveHandler(Message msg, String ip = null);
        public delegate void NotificationHandler();
        public delegate void InfoHandler(String info);

        public event ReceiveHandler MsgReceived;
        public event NotificationHandler SlavePluginConnected;
        public event InfoHandler SlavePluginDisconnected;



        TcpListener mListener;
        /// <summary>
        /// One connection per remote IP address; a newer connection from the same address replaces
        /// the older one.
        /// </summary>
        Dictionary<String, TcpClient> mClients = new Dictionary<String, TcpClient>();

        /// <summary>
        /// Time of the last ping-and-prune pass in Unix ms, not of the last message sent.
        /// </summary>
        long mLastSend = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();

        Queue<Message> mSendQueue = new Queue<Message>();
        Mutex mQueueMutex = new Mutex();
        Mutex mClientsMutex = new Mutex();

        public RepeaterServer()
        {
            Log.TraceInfo($"СтартуетМодульВедущего на {Settings.sGlobalSettings.repeater_ip}:{Settings.REPEATER_PORT}");
            try
            {
                mListener = new TcpListener(IPAddress.Any, Settings.REPEATER_PORT);
                mListener.Start();

                DoWork += new DoWorkEventHandler(Work);
                RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
                RunWorkerAsync();
            }
            catch (Exception e)
            {
                Log.TraceInfo($" - ИсключениеСтартаМодуляВедущего на {Settings.sGlobalSettings.repeater_ip}:{Settings.REPEATER_PORT} \n{e.Message} \n{e.StackTrace}");
            }
        }


        void Work(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    // Pending is checked first so AcceptTcpClient is called only when a connection
                    // is already waiting.
                    while (mListener.Pending())
                    {
                        TcpClient newClient = mListener.AcceptTcpClient();
                        if (newClient != null)
                        {
                            string ip = ((IPEndPoint)newClient.Client.RemoteEndPoint).Address.ToString();

                            AddClient(newClient);

                            Log.TraceInfo(" + ПринятоВедущимПодключение: Ведомый " + ip);
                            SlavePluginConnected.Invoke();

                        }
                    }
                    // Example: with SLAVE_PLUGINS_PING_INTERVAL 3000 this pass runs about every
                    // 1000 ms, three pings per interval, while a client drops the link after 5000
                    // ms of silence.
                    if (new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds() - mLastSend > Settings.SLAVE_PLUGINS_PING_INTERVAL / 3)
                    {
                        mLastSend = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();

                        // Pings are queued only while at least one client is registered.
                        if (mClients.Count > 0)
                        {
                            Message pingMsg = new Message();
                            pingMsg.REQ = 0;
                            pingMsg.MID = 1;
                            pingMsg.MSG = (int)Radio.MsgSendCode.Ping;
                            mQueueMutex.WaitOne();
                            mSendQueue.Enqueue(pingMsg);
                            mQueueMutex.ReleaseMutex();
                        }

                        // Broken IPs are collected first because removing from mClients while
                        // enumerating its Keys would throw.
                        HashSet<String> broken = new HashSet<string>();
                        mClientsMutex.WaitOne();
                        foreach (String ip in mClients.Keys)
                        {
                            if (!mClients[ip].Connected)
                                broken.Add(ip);
                        }
                        foreach (String ip in broken)
                        {
                            mClients[ip].Close();
                            mClients.Remove(ip);
                            Log.TraceInfo(" + РазорваноВедущимПодключение: Ведомый " + ip);
                            // Fires once per removed client with its IP. A connection opened by
                            // AddDevice that never completed is removed here too, since its
                            // Connected is false.
                            SlavePluginDisconnected.Invoke(ip);
                        }
                        mClientsMutex.ReleaseMutex();
                    }

                    // The queue is drained only while clients exist, so messages queued with no
                    // slave registered wait until one is.
                    if (mClients.Count > 0)
                    {

                        Message msg = null;
                        String s = null;
                        // mSendQueue is private and dequeued only here, so a Count read outside
                        // the mutex cannot turn empty before Dequeue.
                        if (mSendQueue.Count > 0)
                        {

                            mQueueMutex.WaitOne();
                            msg = mSendQueue.Dequeue();
                            mQueueMutex.ReleaseMutex();
                            s = Message.toJson(msg);
                        }



                        mClientsMutex.WaitOne();
                        foreach (String ip in mClients.Keys)
                        {

                            TcpClient client = mClients[ip];
                            // A per-client try keeps one failing connection from stopping reads
                            // and writes for the others in the same pass.
                            try
                            {

                                if (client.Connected && client.GetStream().DataAvailable)
                                {

                                    NetworkStream ns = client.GetStream();
                                    byte[] buffer = new byte[256];
                                    MemoryStream sMessage = new MemoryStream();
                                    int bytes = 0;
                                    // Reads 256-byte chunks until nothing is buffered; the bytes
                                    // may hold several JSON messages, which PacketParser splits.
                                    while (ns.DataAvailable)
                                    {
                                        bytes = ns.Read(buffer, 0, buffer.Length);
                                        sMessage.Write(buffer, 0, bytes);
                                    }
                                    String sM = Encoding.UTF8.GetString(sMessage.ToArray());

                                    Log.TraceInfo(" + ПринятоВедущим (от Ведомого " + ip + "): " + sM);

                                    List<Message> packets = PacketParser.ExtractJsonPackets(Encoding.UTF8.GetBytes(sM));

                                    foreach (Message m in packets)
                                    {

                                        try
                                        {
                                            MsgReceived.Invoke(m, ip);
                                        }
                                        catch (Exception ex)
                                        {

                                            Log.TraceInfo($" - ИсключениеПриемаВедущего {m} \n" + ex.Message + " \n" + ex.StackTrace);

                                        }
                                    }
                                }
                                // The same serialized message is written to every connected
                                // client, so each queued message is a broadcast.
                                if (s != null && client.Connected)
                                {

                                    Log.TraceInfo("ОтправляетсяВедущим (на Ведомый " + ip + ") " + s);

                                    Byte[] data = Encoding.UTF8.GetBytes(s);
                                    client.GetStream().Write(data, 0, data.Length);

                                }
                            }
                            catch (Exception eX)
                            {
                                Log.TraceInfo(" - ИсключениеОбменаПовторителя \n" + eX.Message + " \n" + eX.StackTrace);
                            }
                        }
                        mClientsMutex.ReleaseMutex();

                    }

                    Thread.Sleep(250);
                }
                catch (Exception ex)
                {
                    // Any exception outside the per-client handling is logged and the loop goes on
                    // to its next pass.
                    Log.TraceInfo(" - ИсключениеМодуляВедущего \n" + ex.Message + " \n" + ex.StackTrace);
                }
            }
        }


        void Completed(object sender, RunWorkerCompletedEventArgs e)
        {

            Log.TraceInfo($" + МодульВедущего остановка на {Settings.sGlobalSettings.repeater_ip}:{Settings.REPEATER_PORT}");

        }

        public void AddClient(TcpClient c)
        {
            string ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address.ToString();
            mClientsMutex.WaitOne();
            // A reconnect from the same IP closes the old TcpClient before the new one takes its
            // key.
            if (mClients.ContainsKey(ip))
            {
                mClients[ip].Close();
                mClients.Remove(ip);
            }
            mClients.Add(ip, c);
            mClientsMutex.ReleaseMutex();
        }

        public void AddDevice(String ip)
        {
            // Unlike AddClient, an IP already present is kept and no new connection is made; this
            // check runs before mClientsMutex is taken.
            if (mClients.ContainsKey(ip))
            {
                return;
            }
            TcpClient client = new TcpClient();
            // Resetting this postpones the next ping-and-prune pass by SLAVE_PLUGINS_PING_INTERVAL
            // / 3 ms, and that pass removes any client whose Connected is false, including one
            // still connecting.
            mLastSend = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
            mClientsMutex.WaitOne();
			// The client is registered before Connect, so it stays in mClients even if Connect
			// fails, until the next prune removes it.
			mClients.Add(ip, client);
            mClientsMutex.ReleaseMutex();

			try { 
				Log.TraceInfo("ПодключаетсяВедущий на Ведомый " + ip);
				client.Connect(ip, Settings.REPEATER_PORT);
			}
			catch (Exception ex)
            {
				Log.TraceInfo(" - ИсключениеПодключенияВедущего \n" + ex.Message + " \n" + ex.StackTrace);
			}
        
        }

        public void RepeatMsg(Message msg)
        {

            // Messages rejected by RepeaterFilter.Validate are dropped without being queued.
            if (!RepeaterFilter.Validate(msg))
            {
                return;
            }

            mQueueMutex.WaitOne();
            mSendQueue.Enqueue(msg);
            mQueueMutex.ReleaseMutex();

        }

    }

}
