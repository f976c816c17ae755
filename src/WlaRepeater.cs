/*
 * Relays messages between the connector, a local RepeaterServer for slave plugins, and an optional
 * RepeaterClient toward an upstream repeater. Connector messages are repeated to slaves. Non-bind
 * messages from slaves are packed into the connector's send queue. Bind messages update
 * WaiterBindManager and are fanned out. The server is created only on the first successful
 * connection and the client only by SetRepeaterIp, so both may be null and every send checks for
 * that. All current binds are resent whenever a slave or the upstream repeater connects.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using ObnoZa;


namespace BribeZa
{
    class WlaRepeater
    {
        public delegate void ReceiveHandler(Message msg);
        public delegate void NotificationHandler();
        public delegate void WaiterBindHandler(Tuple<string, int> bind);

        private RepeaterClient mRepeaterClient;
        private RepeaterServer mRepeaterServer;
        private WlaConnector wlaConnector;
        /// <summary>
        /// Maps a slave IP to the last bind it announced for a charger other than this station's,
        /// so that bind can be cleared when the slave disconnects.
        /// </summary>
        private Dictionary<string, Tuple<string, int> > mMapIpBinding = new Dictionary<string, Tuple<string, int> >();

        public event ReceiveHandler MsgReceived;
        public event NotificationHandler RepeaterConnected;
        public event WaiterBindHandler WaiterBindReceived;

        public void Init(WlaConnector connector)
        {
            wlaConnector = connector;
            connector.MsgReceived += new WlaConnector.ReceiveHandler(SendToSlavePlugins);
            connector.WlaConnected += new WlaConnector.NotificationHandler(OnWlaConnected);
        }

        private void OnWlaConnected()
        {
            // Created once only; later reconnects keep the existing server and its subscriptions.
            if (mRepeaterServer == null)
            {
                mRepeaterServer = new RepeaterServer();
                mRepeaterServer.MsgReceived += OnMsgFromSlavePluginReceived;
                mRepeaterServer.SlavePluginConnected += OnSlavePluginConnected;
                mRepeaterServer.SlavePluginDisconnected += OnSlavePluginDisconnected;
                Settings.sThisBroadcastPlugin = true;
            }
        }

        /// <summary>
        /// BroadcastBind reaches every slave and the upstream repeater, not just the new slave.
        /// </summary>
        private void OnSlavePluginConnected()
        {
            Dictionary<string, int> tmp = WaiterBindManager.GetBindings();
            foreach (KeyValuePair<string, int> kvp in tmp)
            {
                BroadcastBind(new Tuple<string, int>(kvp.Key, kvp.Value));
            }
        }

        private void OnMsgFromSlavePluginReceived(Message msg, string ip)
        {
            // Bind messages are applied locally and repeated to the slaves; anything else is
            // packed and queued for the connector to send.
            if (msg.REQ == Settings.BIND_MSG_REQ)
            {
                ProcessBindMessage(msg, ip);
                SendToSlavePlugins(msg);
            }
            else
            {
                wlaConnector.addToQueue(PacketParser.createPacket(msg));
            }
        }

        private void SendToSlavePlugins(Message msg)
        {
            if (mRepeaterServer != null)
            {
                mRepeaterServer.RepeatMsg(msg);
            }
        }

        public void OnSlavePluginDisconnected(string ip)
        {
            /* Remove disconnected IP clients slave */
            if (mMapIpBinding.ContainsKey(ip))
            {
                // Charger 0 unbinds the slave's waiter, both locally and for everyone else, and
                // then the IP is forgotten.
                Tuple<string, int> bind = new Tuple<string, int>(mMapIpBinding[ip].Item1, 0);
                WaiterBindManager.SetBindFromRemote(bind);
                BroadcastBind(bind);
                mMapIpBinding.Remove(ip);
            }
        }

        public void BroadcastBind(Tuple<string, int> bind)
        {
            if(bind == null)
            {
                return;
            }
            // Send to internal master repeater server.
            Message msg = CreateWaiterBindMsg(bind);
            SendToSlavePlugins(msg);

            // Send to upstream server.
            if (mRepeaterClient != null)
                mRepeaterClient.SendRadio(msg);
        }

        /// <summary>
        /// Turns on client mode; until it is called, bind broadcasts stay local.
        /// </summary>
        public void SetRepeaterIp(string ip)
        {
            // Client mode activate
            mRepeaterClient = new RepeaterClient(ip);
            mRepeaterClient.MsgReceived += OnMsgFromRepeaterReceived;
            mRepeaterClient.Connected += OnRepeaterConnected;
        }

        public void OnRepeaterConnected()
        {
            // Binds go upstream only, not to the slaves, and then RepeaterConnected is raised.
            Dictionary<string, int> tmp = WaiterBindManager.GetBindings();
            foreach (KeyValuePair<string, int> kvp in tmp)
            {
                SendToRepeater(CreateWaiterBindMsg(new Tuple<string, int>(kvp.Key, kvp.Value)));
            }
            RepeaterConnected.Invoke();
        }
        public void SendToRepeater(Message msg)
        {
            if(mRepeaterClient != null)
            {
                mRepeaterClient.SendRadio(msg);
            }
        }

        private void OnMsgFromRepeaterReceived(Message msg)
        {
            if (msg.REQ == Settings.BIND_MSG_REQ)
            {
                // Upstream binds are applied locally but, unlike binds from slaves, are not
                // repeated to the slaves.
                ProcessBindMessage(msg, null);
            }
            else
            {
                MsgReceived.Invoke(msg);
            }
        }

        /// <summary>
        /// Bind message layout: waiter key in RES, charger number in MSG, BIND_MSG_REQ in REQ;
        /// charger 0 means unbind.
        /// </summary>
        private static Message CreateWaiterBindMsg(Tuple<string, int> bind)
        {
            Message msg = new Message();
            msg.RES = bind.Item1; //WAITER_NAME,
            msg.MSG = bind.Item2; //CHARGER_NUMBER
            msg.REQ = Settings.BIND_MSG_REQ;
            return msg;
        }

        private void ProcessBindMessage(Message msg, string ip)
        {
            // The second test holds for any int, so the bind is applied whenever RES is non-empty.
            if (msg.RES.Length > 0 && msg.MSG.ToString().Length > 0)
            {
                Tuple<string, int> bind = new Tuple<string, int>(msg.RES, msg.MSG);
                Log.TraceInfo(string.Format("ПривязываетКлиентМенеджеровСтанции IP {0} Менеджер {1}: Станция {2}", ip, bind.Item1, bind.Item2));
                if (ip != null)
                {
                    // A slave's bind to this station's own charger is not tracked by IP, and
                    // upstream binds (ip null) never are, so a disconnect will not clear them.
                    if (Settings.sGlobalSettings.charger_number != bind.Item2)
                    {
                        mMapIpBinding[ip] = bind;
                    }
                }
                WaiterBindManager.SetBindFromRemote(bind);
            }
        }
    }
}
