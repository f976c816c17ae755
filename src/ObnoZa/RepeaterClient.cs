/*
 * Keeps a TCP connection from this node to a repeater at a given IP and exchanges JSON messages
 * over it. The constructor starts Work on the worker thread. Work connects and raises Connected,
 * then every 250 ms sends at most one message queued by SendRadio, reads whatever bytes have
 * arrived and raises MsgReceived for each packet PacketParser extracts. If nothing arrives for
 * longer than SLAVE_PLUGINS_PING_INTERVAL + 2000 ms, or any step throws, the connection is dropped
 * and Work connects again.
 */
using Notifier;
using BribeZa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace ObnoZa
{
    class RepeaterClient : BackgroundWorker
    {
        public delegate void ReceiveHandler(Message msg);
        public delegate void NotificationHandler();

        public event ReceiveHandler MsgReceived;
        public event NotificationHandler Connected;


        TcpClient mRepeater;
        String mRepeaterIp;
        NetworkStream mStream;
        bool isActive = true;

		/// <summary>
		/// Unix ms of the latest received data; any incoming bytes, including the repeater server's
		/// pings, refresh it.
		/// </summary>
		long mLastRecv = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();


        /// <summary>
        /// Filled by SendRadio from other threads and emptied only by Work, so a non-zero Count
        /// read outside the mutex guarantees the Dequeue succeeds.
        /// </summary>
        Queue<Message> mSendingQueue = new Queue<Message>();
        Mutex mSendQueueMutex = new Mutex();

        public RepeaterClient(String repeaterIp)
        {
            Log.TraceInfo("СтартуетМодульВедомого на " + Settings.networkInfo());
            mRepeaterIp = repeaterIp;


            try
            {
                DoWork += new DoWorkEventHandler(Work);
                RunWorkerCompleted += new RunWorkerCompletedEventHandler(Completed);
                RunWorkerAsync();
            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеСтартаМодуляВедомого на " + Settings.networkInfo() + " \n" + e.Message + " \n" + e.StackTrace);
            }
        }

        public void SendRadio(Message msg)
        {
            // Once the client is inactive, messages are dropped rather than queued.
            if (!isActive)
            {
                return;
            }
            mSendQueueMutex.WaitOne();
            mSendingQueue.Enqueue(msg);
            mSendQueueMutex.ReleaseMutex();
        }

        public bool Active()
        {
            return isActive;
        }



        void Completed(object sender, RunWorkerCompletedEventArgs e)
        {

            Log.TraceInfo(" + МодульВедомого остановка");

        }
        void Work(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                try
                {
                    // Each reconnect starts from a fresh TcpClient, disposing the one from the
                    // previous attempt.
                    mRepeater?.Dispose();
                    mRepeater = new TcpClient();
                    while (!mRepeater.Connected)
                    {
                        Log.TraceInfo($"ПодключаетсяВедомый к Ведущему {mRepeaterIp}:{Settings.REPEATER_PORT}");

                        // Connect blocks and throws on failure; the outer catch then waits 6000 ms
                        // before the next attempt.
                        mRepeater.Connect(mRepeaterIp, Settings.REPEATER_PORT);
                        mStream = mRepeater.GetStream();

                    }

					// Reset on connect so the silence timeout counts from now rather than from the
					// previous connection.
					mLastRecv = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
					Connected.Invoke();
                    while (isActive)
                    {
						// Example: with SLAVE_PLUGINS_PING_INTERVAL 3000 the server pings roughly
						// every 1000 ms, and this client gives up after 5000 ms without receiving
						// anything.
						if (new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds() - mLastRecv > Settings.SLAVE_PLUGINS_PING_INTERVAL + 2000)
                        {
							Log.TraceInfo(" - ПодключениеВедомого останов на " + Settings.networkInfo());
                            Thread.Sleep(500);
                            mRepeater.Dispose();
                            break;
                        }

                        if (mSendingQueue.Count > 0)
                        {
                            mSendQueueMutex.WaitOne();
                            // The JSON text is written with no delimiter or length prefix between
                            // messages.
                            String s = Message.toJson(mSendingQueue.Dequeue());
                            mSendQueueMutex.ReleaseMutex();

                            Log.TraceInfo($"ОтправляетсяВедомым (на Ведущий {mRepeaterIp}:{Settings.REPEATER_PORT}) {s}");

                            Byte[] data = Encoding.UTF8.GetBytes(s);
                            mRepeater.GetStream().Write(data, 0, data.Length);
                        }

                        if (mRepeater != null && mStream.DataAvailable)
                        {
							mLastRecv = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
							byte[] buffer = new byte[256];
                            MemoryStream sMessage = new MemoryStream();
                            int bytes = 0;
                            // Reads in 256-byte chunks until the socket has nothing buffered, so
                            // one read may hold several messages or only part of one.
                            while (mStream.DataAvailable)
                            {
                                bytes = mStream.Read(buffer, 0, buffer.Length);
                                sMessage.Write(buffer, 0, bytes);
                            }
                            String sM = Encoding.UTF8.GetString(sMessage.ToArray());

                            Log.TraceInfo($"ПринятоВедомым (от Ведущего {mRepeaterIp}:{Settings.REPEATER_PORT}) {sM}");

                            List<Message> packets = PacketParser.ExtractJsonPackets(Encoding.UTF8.GetBytes(sM));

                            // Each packet is dispatched in its own try so an exception from one
                            // handler does not stop the rest.
                            foreach (Message m in packets)
                            {
                                try
                                {
                                    MsgReceived.Invoke(m);
                                }
                                catch(Exception ex)
                                {

                                    Log.TraceInfo($" - ИсключениеПриемаВедомого {m} \n" + ex.Message + " \n" + ex.StackTrace);

                                }
                            }
                        }

                        Thread.Sleep(250);
                    }

                }
                catch (Exception ex)
                {

                    Log.TraceInfo(" - ИсключениеМодуляВедомого \n" + ex.Message + " \n" + ex.StackTrace);
                    Thread.Sleep(6000);
                }

                Thread.Sleep(250);
            }
        }


    }

}
