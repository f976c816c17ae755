/*
 * Runs a coaster-pager ("coster") workflow inside a front-terminal plugin host. The constructor
 * loads settings and opens the radio link, either directly through WlaConnector or through
 * WlaRepeater in slave mode. It creates three notifiers (ready, activate, attach) that consume
 * every received radio message, starts an STA thread that subscribes to host order, user and
 * cafe-session events, and adds sign-in/sign-out menu buttons. A binding cycle runs one order at a
 * time. An order reaching Bill for the locally bound waiter is stored in mUsedOrder. A CosterOn
 * packet makes ActivateNotifier notify that coster. A successful activation maps the order to its
 * normalized number and has AttachNotifier send that number. When the kitchen order is ready,
 * ReadyNotifier is notified with the mapped value. The static fields mUsedOrder, prevOrderNumber
 * and mSetForCheckingBinding carry the state between these callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using System.Reactive.Disposables;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using System.Net;
using System.IO;
using System.Threading;



namespace BribeZa { 

    /// <summary>
    /// Dispose clears the local waiter binding, writes settings back to file and cancels every host
    /// subscription added in EntryPoint.
    /// </summary>
    internal sealed class Front : IDisposable {

        /// <summary>
        /// Background worker started in the constructor. Its Start/Deactivate...AfterBillOrder
        /// calls bracket the period in which a coster is expected for mUsedOrder.
        /// CheckCurrentNumberOfAttempts is called after a failed activation.
        /// </summary>
        private LogInNotification mLogIn;
        private ReadyNotifier mReadyNotifier;
        /// <summary>
        /// Public and static, so other classes can reach it. It also holds
        /// count_attempts_to_link_coster, which onCosterNotAttached uses to decide between retrying
        /// and giving up.
        /// </summary>
        public static ActivateNotifier mActivateNotifier;
        private AttachNotifier mAttachNotifier;

        public static FrontNotifications mNotifications;
        /// <summary>
        /// The repeater is always created in the constructor. The connector is created only by
        /// ReconnectWla, which the constructor calls just when slave_repeater_mode is off.
        /// </summary>
        private WlaRepeater mWlaRepeater;
        private WlaConnector mWlaWorker;

        /// <summary>
        /// -1 means no order is waiting for a coster. Otherwise it holds the order number whose
        /// bill started the current binding cycle. It is cleared on attach success, on the final
        /// attach failure, or when that order goes back to New.
        /// </summary>
        public static int mUsedOrder = -1;
        /// <summary>
        /// Order numbers for which a binding cycle has already started. Repeated Updated events for
        /// the same bill therefore cannot start a second cycle. Numbers are removed when the cycle
        /// ends, and the set is cleared on cafe session open and close.
        /// </summary>
        public static HashSet<int> mSetForCheckingBinding = new HashSet<int>();
        /// <summary>
        /// Number of the order whose cycle ended last, by success or by giving up. ProcessBillOrder
        /// refuses to restart a cycle for this number, and the ready-call logs report it as the
        /// order.
        /// </summary>
        public static int prevOrderNumber = 0;

        /// <summary>
        /// These exact strings label the two plugin menu buttons registered at the end of the
        /// constructor.
        /// </summary>
        private readonly string BTN_TEXT_SIGN_IN = "Костер плагин: \n Вход";
        private readonly string BTN_TEXT_SIGN_OUT = "Костер плагин: \n Выход";

        /// <summary>
        /// Address of a coster that finished activation while no order was pending. It is cleared
        /// when a new CosterOn arrives, and a CosterOff from this address resets the attach
        /// notifier.
        /// </summary>
        private int mWaitingCoster = -1;
        /// <summary>
        /// Key is the order number and value is NormalizeOrderNumber of it, the number sent to the
        /// coster on attach. Entries are added on activation, kept after a successful attach so
        /// ProcessKitchenOrder can find them, and removed on attach failure or once the ready call
        /// is sent.
        /// </summary>
        private Dictionary<int, int> mMapOrderCoster = new Dictionary<int, int>();
        /// <summary>
        /// Only cleared on cafe session open and close; nothing shown here reads it.
        /// </summary>
        private HashSet<int> mKitchensFree = new HashSet<int>();

        /// <summary>
        /// Collects host event subscriptions so a single Dispose in Dispose() detaches them all.
        /// </summary>
        private readonly CompositeDisposable subscriptions = new CompositeDisposable();

        public Front()
        {
            // Everything is inside one try. An exception is only logged, which leaves the plugin
            // partly initialised, for example without menu buttons.
            try
            {
                // Settings must be loaded first: logging, HTTP, the radio mode and every later
                // callback read Settings.sGlobalSettings.
                Settings.sGlobalSettings = Settings.getFromFile(Settings.SETTINGS_FILE);
                Log.applySettings(Settings.sGlobalSettings);
                if (Settings.sGlobalSettings.http_connection)
                {
                    Http.activate();
                }
                // The repeater is created before ReconnectWla runs, so that method's null check
                // keeps this instance and only calls Init on it with the new connector.
                mWlaRepeater = new WlaRepeater();
                mWlaRepeater.MsgReceived += processRadio;
                mWlaRepeater.RepeaterConnected += OnRepeaterConnected;
                // Direct mode opens the connector through ReconnectWla. Slave mode points the
                // repeater at repeater_ip and initialises Radio with no connector.
                if (!Settings.sGlobalSettings.slave_repeater_mode)
                {
                    ReconnectWla();
                }
                else
                {
                    mWlaRepeater.SetRepeaterIp(Settings.sGlobalSettings.repeater_ip);
                    Radio.init(null, mWlaRepeater);
                }
                WaiterBindManager.Init(mWlaRepeater);
                mNotifications = new FrontNotifications();
                mLogIn = new LogInNotification();
                // Starts the login worker asynchronously; the constructor does not wait for it.
                mLogIn.RunWorkerAsync();
                mReadyNotifier = new ReadyNotifier();

                // Each notifier's ProcessMessage is attached to the repeater here and, when a
                // connector exists, to the connector below, so replies reach it on either link.
                mWlaRepeater.MsgReceived += mReadyNotifier.ProcessMessage;
                mReadyNotifier.NotificationDelivered += ReadyNotificationDelivered;
                mReadyNotifier.NotificationNotDelivered += ReadyNotificationNotDelivered;

                mActivateNotifier = new ActivateNotifier();
                mWlaRepeater.MsgReceived += mActivateNotifier.ProcessMessage;
                mActivateNotifier.NotificationDelivered += onCosterActivated;
                mActivateNotifier.NotificationNotDelivered += onCosterNotActivated;

                mAttachNotifier = new AttachNotifier();
                mWlaRepeater.MsgReceived += mAttachNotifier.ProcessMessage;
                mAttachNotifier.NotificationDelivered += onCosterAttached;
                mAttachNotifier.NotificationNotDelivered += onCosterNotAttached;

                // In slave mode the constructor never creates the connector, so it is null here
                // and the notifiers listen to the repeater only.
                if (mWlaWorker != null) {
                    mWlaWorker.MsgReceived += mReadyNotifier.ProcessMessage;
                    mWlaWorker.MsgReceived += mActivateNotifier.ProcessMessage;
                    mWlaWorker.MsgReceived += mAttachNotifier.ProcessMessage;
                }

                // EntryPoint runs on its own STA thread. The FTP log upload and the host
                // subscriptions therefore happen outside the constructor.
                Thread t = new Thread(EntryPoint);
                t.SetApartmentState(ApartmentState.STA);
                t.Start();

                // The host passes each button handler a tuple of view manager and receipt printer;
                // the two adapters below unpack it.
                PluginContext.Operations.AddButtonToPluginsMenu(BTN_TEXT_SIGN_IN, Custom_OnPluginSignIn);
                PluginContext.Operations.AddButtonToPluginsMenu(BTN_TEXT_SIGN_OUT, Custom_OnPluginSignOut);
            } catch (Exception e) {
                Log.TraceInfo(" - ИсключениеМодуляТерминал \n" + e.Message + " \n" + e.StackTrace);
            }
        }
        void Custom_OnPluginSignOut((IViewManager, IReceiptPrinter) obj) {
            custom_OnPluginSignOut(obj.Item1, obj.Item2);
        }
        void Custom_OnPluginSignIn((IViewManager, IReceiptPrinter) obj) {
            custom_OnPluginSignIn(obj.Item1, obj.Item2);
        }
        /// <summary>
        /// Loops until a binding is confirmed. Cancelling the chooser returns at once. Choosing an
        /// already bound user shows an error and shows the chooser again. Declining the
        /// confirmation also repeats the loop. Only users with an open session are listed. Each
        /// label is the name plus a bound or unbound marker, and map turns the chosen label back
        /// into the user name. A repeated label makes map.Add throw, which ends in the catch block.
        /// </summary>
        void custom_OnPluginSignIn(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            try {
                bool answer = false;
                while (!answer)
                {
                    var currLocalBind = WaiterBindManager.GetLocalBind();
                    string title = String.Format("Выберите для входа из списка (на локальной зарядке {0} {1})", Settings.sGlobalSettings.charger_number, currLocalBind != null ? " вошел " + currLocalBind.Item1 : " не вошел никто");
                    var display = new List<string>();
                    var registered = WaiterBindManager.GetRegistered();
                    IReadOnlyList<IUser> users = PluginContext.Operations.GetUsers();
                    Dictionary<string, string> map = new Dictionary<string, string>();
                    foreach (IUser user in users)
                    {
                        if (user.IsSessionOpen)
                        {
                            string user_name = user.Name;
                            // For a registered user, GetBindings() is indexed by name to show the
                            // charger number that user is bound to.
                            user_name += (!registered.Contains(user.Name)) ? ("\n[Не вошел]") : (String.Format("\n[Вошел, зарядка: {0}]", WaiterBindManager.GetBindings()[user.Name]));
                            map.Add(user_name, user.Name);
                            display.Add(user_name);
                        }
                    }
                    // The returned index points into display. -1 is treated as cancel.
                    int selectedStationNum = viewManager.ShowChooserPopup(title, display, -1);
                    if (-1 == selectedStationNum)
                    {
                        return;
                    }
                    // Pairs the chosen user with this station's charger_number. Item2 is used only
                    // for the log line.
                    var newBind = new Tuple<string, int>(map[display[selectedStationNum]], Settings.sGlobalSettings.charger_number);
                    // A user already bound on any station cannot be bound again here until signed
                    // out.
                    if (!WaiterBindManager.HasUserBind(newBind.Item1))
                    {
                        answer = viewManager.ShowYesNoPopup("Подтверждение", String.Format("Пользователь  {0} будет работать с зарядным устройством {1}?", newBind.Item1, Settings.sGlobalSettings.charger_number));
                        if (answer)
                        {
                            // Binds the user to this station. The following popup is
                            // informational; its yes/no result is ignored.
                            WaiterBindManager.SetBindFromLocal(newBind.Item1);
                            Log.TraceInfo(String.Format(" + ПривязанаСтанция: Ман {0} на Зар {1}", newBind.Item1, newBind.Item2));
                            viewManager.ShowYesNoPopup("Уведомление", "ВНИМАНИЕ !\n" +
                "Обязательно перед завершением работы на данной кассе выполните выход из плагина.\n" +
                "Для этого выберите <Дополнения> затем нажмите <Костер плагин: Выход> на главном меню");
                            String cur_term_name = PluginContext.Operations.GetHostTerminal().Name;
                            int cur_station = newBind.Item2;
                            String cur_user = newBind.Item1;
                            // Action log lines go to the "signin" category under the signature
                            // from GetCafeSignature.
                            Log.ActionsLog(" | " +
                                DateTime.Now.ToString() +
                                " | terminal = " + cur_term_name +
                                " | station = " + cur_station.ToString() +
                                " | waiter = " + cur_user, "signin", GetCafeSignature());
                        }
                    }
                    else
                    {
                        viewManager.ShowYesNoPopup("ОШИБКА!", "Для пользователя " + newBind.Item1 + " уже выполнен вход на одной из касс. Для выхода выберите <Дополнения> затем нажмите <Костер плагин: Выход> на главном меню кассы, на которой выполнен вход");
                    }
                }
             }
             catch (Exception e)
             {
                 Log.TraceInfo(" - ИсключениеПривязкиСтанции \n" + e.Message + " \n" + e.StackTrace);
             }
        }

        /// <summary>
        /// Unlike sign-in, only users that are registered and have an open session are listed. Any
        /// such user can be unbound, not just the one on this station. An empty list gets a
        /// placeholder entry so the chooser still opens.
        /// </summary>
        void custom_OnPluginSignOut(IViewManager viewManager, IReceiptPrinter receiptPrinter)
        {
            try {
                var display = new List<string>();
                var registered = WaiterBindManager.GetRegistered();
                IReadOnlyList<IUser> users = PluginContext.Operations.GetUsers();
                Dictionary<string, string> map = new Dictionary<string, string>();
                foreach (IUser user in users)
                {
                    if (user.IsSessionOpen)
                    {
                        string user_name = user.Name;
                        if (registered.Contains(user.Name))
                        {
                            user_name += (String.Format("\n[Вошел, зарядка: {0}]", WaiterBindManager.GetBindings()[user.Name]));
                            map.Add(user_name, user.Name);
                            display.Add(user_name);
                        }
                    }
                }
                var currLocalBind = WaiterBindManager.GetLocalBind();
                string title = String.Format("Выберите из списка для выхода (на локальной зарядке {0}  {1})", Settings.sGlobalSettings.charger_number, currLocalBind != null ? " вошел " + currLocalBind.Item1 : " не вошел никто");
                if (display.Count == 0)
                {
                    display.Add("Список вошедших пользователей пуст");
                }
                int selectedStationNum = viewManager.ShowChooserPopup(title, display, -1);
                if (-1 == selectedStationNum)
                {
                    return;
                }
                // The placeholder has no entry in map, so choosing it yields an empty string,
                // which is then passed to HasUserBind.
                string newWaiter = map.ContainsKey(display[selectedStationNum]) ? map[display[selectedStationNum]] : "";

                if (WaiterBindManager.HasUserBind(newWaiter))
                {
                    // The prompt shows the station read from GetBindings(). It is read again after
                    // confirmation so the log records the station the user left.
                    bool answer = viewManager.ShowYesNoPopup("Подтверждение", String.Format("Пользователь {0} будет отвязан от зарядного устройства {1}", newWaiter, WaiterBindManager.GetBindings()[newWaiter]));
                    if (answer)
                    {
                        var prevStation = WaiterBindManager.GetBindings()[newWaiter];
                        // Registering the user against station 0 is how this code expresses
                        // unbinding, as the log line that follows shows. The second argument is
                        // passed as true.
                        WaiterBindManager.RegisterBindRaw(new Tuple<string, int>(newWaiter, 0), true);
                        Log.TraceInfo(String.Format(" + ОтвязанаСтанция: Ман {0} на Зар {1}", newWaiter, prevStation));
                        // The sign-out log uses the fixed text "TERMINAL" as terminal name, while
                        // sign-in uses the host terminal name.
                        String cur_term_name = "TERMINAL";
                        int cur_station = prevStation;
                        String cur_user = newWaiter;
                        Log.ActionsLog(" | " +
                            DateTime.Now.ToString() +
                            " | terminal = " + cur_term_name +
                            " | station = " + cur_station.ToString() +
                            " | waiter = " + cur_user, "signout", GetCafeSignature());
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеОтвязкиСтанции \n" + e.Message + " \n" + e.StackTrace);
            }
        }

        private void OnWlaConnected()
        {
            FrontNotifications.Notification(
                "DrateRia Coster Plugin готов к работе"
            );
        }

        /// <summary>
        /// Called when the attach step failed for a coster. It finds the order whose mapped value
        /// equals costerId; the last match wins, and 0 is used when none matches. Up to three
        /// failures re-arm the same order as mUsedOrder so a new activation can retry. The fourth
        /// failure gives up: both controls are deactivated, mUsedOrder is reset and the order is
        /// recorded in prevOrderNumber so its later Bill updates do not restart binding. For
        /// example, counter values 1, 2 and 3 retry, and 4 gives up.
        /// </summary>
        private void onCosterNotAttached(int costerId)
        {
            try {
                int order = 0;
                foreach (var ordercos in mMapOrderCoster.Keys)
                {
                    if (mMapOrderCoster[ordercos] == costerId)
                    {
                        order = ordercos;
                    }
                }
                // The attempt counter lives on the shared ActivateNotifier and is only incremented
                // here.
                mActivateNotifier.count_attempts_to_link_coster++;
                if (mActivateNotifier.count_attempts_to_link_coster <= 3)
                {
                    // SortMessages(true) is also what the activation-failure path calls before a
                    // retry.
                    mActivateNotifier.SortMessages(true);
                    mUsedOrder = order;
                    Log.TraceInfo(String.Format(" - НеВыполненоСменаАдресаКостера, КОСТЕР: {0}, ЗАКАЗ: {1}, РАЗ: {2}", costerId, order, mActivateNotifier.count_attempts_to_link_coster));
                    Log.ActionsLog(" | " +
                        DateTime.Now.ToString() +
                        " | coster = " + mAttachNotifier.mAlertCosters[0].addr.ToString() +
                        " | order = " + order.ToString() +
                        " | station = " + Settings.sGlobalSettings.charger_number.ToString() +
                        " | reason/tries = " + mActivateNotifier.count_attempts_to_link_coster.ToString(), "noneattachment", GetCafeSignature());
                }
                else
                {
                    int lastItemIndex = mActivateNotifier.count_attempts_to_link_coster;
                    FrontNotifications.Error("Заказ не был привязан. Использовали " + (lastItemIndex + 1).ToString() + " костер( костера ), чтобы привязать заказ");
                    Log.TraceInfo(String.Format(" - НеВыполненоСменаАдресаКостера, КОСТЕР: {0}, ЗАКАЗ: {1}", costerId, order));
                    mActivateNotifier.DeactivateControlActivateCoster();
                    mLogIn.DeactivateControlActivateCosterAfterBillOrder();
                    mUsedOrder = -1;
                    prevOrderNumber = order;
                    if (mSetForCheckingBinding.Contains(order))
                    {
                        mSetForCheckingBinding.Remove(order);
                    }
                }
                // The mapping is dropped in both branches. A retry's onCosterActivated can then
                // Add the same order key again without a duplicate-key exception.
                if (mMapOrderCoster.ContainsKey(order))
                {
                    mMapOrderCoster.Remove(order);
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеНепривязкиКостера \n" + e.Message + " \n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Уведомление о привязке заказа к костеру
        /// </summary>
        private void onCosterAttached(int costerId)
        {
            try
            {
                // Reverse lookup by value. The map holds one entry per order, but a shared
                // normalized value would make the last matching order win.
                int orderAttachedToCoster = 0;
                foreach (var ordercos in mMapOrderCoster.Keys)
                {
                    if (mMapOrderCoster[ordercos] == costerId)
                    {
                        orderAttachedToCoster = ordercos;
                    }
                }
                FrontNotifications.Notification(
                    "К заказу " + mMapOrderCoster.FirstOrDefault(x => x.Value == costerId).Key.ToString() + " успешно привязан костер " + costerId.ToString()
                );
                // Ends the binding cycle. The mMapOrderCoster entry is deliberately kept because
                // ProcessKitchenOrder needs it to send the ready call later.
                mUsedOrder = -1;
                mActivateNotifier.DeactivateControlActivateCoster();
                mLogIn.DeactivateControlActivateCosterAfterBillOrder();
                // Recording the order here blocks ProcessBillOrder from starting another cycle for
                // it on later Bill updates.
                prevOrderNumber = orderAttachedToCoster;
                if (mSetForCheckingBinding.Contains(orderAttachedToCoster))
                {
                    mSetForCheckingBinding.Remove(orderAttachedToCoster);
                }
                Log.TraceInfo(String.Format(" + ОсуществленаСменаАдресаКостера, КОСТЕР: {0}, ЗАКАЗ: {1}", costerId, orderAttachedToCoster));
                Log.ActionsLog(" | " +
                    DateTime.Now.ToString() +
                    " | coster = " + mAttachNotifier.mAlertCosters[0].addr.ToString() +
                    " | order = " + orderAttachedToCoster.ToString() +
                    " | station = " + Settings.sGlobalSettings.charger_number.ToString(), "attachment", GetCafeSignature());

            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеПривязкиКостера \n" + e.Message + " \n" + e.StackTrace);
            }
        }


        /// <summary>
        /// Невозможно активировать, костер не отвечает
        /// </summary>
        private void onCosterNotActivated(int costerId)
        {
            // mUsedOrder is left unchanged, so the pending order keeps waiting for another coster
            // to be taken. The login worker then checks how many attempts remain.
            mActivateNotifier.SortMessages(true);
            Log.TraceInfo(String.Format(" - НеВыполненоАктивацияКостера, КОСТЕР: {0}, ЗАКАЗ: {1}", costerId, mUsedOrder));
            Log.ActionsLog(" | " +
                DateTime.Now.ToString() +
                " | coster = " + costerId.ToString() +
                " | station = " + Settings.sGlobalSettings.charger_number.ToString() +
                " | tries = " + Settings.sGlobalSettings.coster_alert_retrains.ToString(), "noneactivation", GetCafeSignature());
            mLogIn.CheckCurrentNumberOfAttempts();
        }

        /// <summary>
        /// A coster confirmed activation. With no pending order, only its address is remembered in
        /// mWaitingCoster. With a pending order, the order is mapped to its normalized number and,
        /// if the activate notifier reports it has notified, AttachNotifier is asked to send that
        /// number. For example, mUsedOrder 1234 gives map[1234] = 234 and NotifyCoster(234). If the
        /// order is already in the map, Add throws and the exception is only logged.
        /// </summary>
        private void onCosterActivated(int costerId)
        {
            try
            {
                mActivateNotifier.SortMessages(false);
                mWaitingCoster = costerId;
                if (mUsedOrder != -1) {
                    // The attach callbacks later find this order by comparing the map value with
                    // the costerId they receive.
                    mMapOrderCoster.Add(mUsedOrder, NormalizeOrderNumber(mUsedOrder));
                    mWaitingCoster = -1;

                    if (mActivateNotifier.HasNotified())
                    {
                        Log.TraceInfo(String.Format(" + ОсуществленаАктивацияКостера, КОСТЕР: {0}, ЗАКАЗ: {1}", costerId, mUsedOrder));
                        Log.ActionsLog(" | " +
                            DateTime.Now.ToString() +
                            " | coster = " + costerId.ToString() +
                            " | station = " + Settings.sGlobalSettings.charger_number.ToString(), "activation", GetCafeSignature());
                        mAttachNotifier.NotifyCoster(NormalizeOrderNumber(mUsedOrder));
                    }
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеАктивацииКостера \n" + e.Message + " \n" + e.StackTrace);
            }
        }

        public void WlaConnectionRefused()
        {
            FrontNotifications.Warning(
                    "Попытка подключения к БПА " + Settings.sGlobalSettings.wla_ip
                    );
        }


        /// <summary>
        /// Replaces any existing connector: the old one is cancelled and disposed before the new
        /// one is wired, started and handed to the repeater and Radio. Only the connector's own
        /// events are wired here; the notifiers' ProcessMessage handlers are attached in the
        /// constructor.
        /// </summary>
        public void ReconnectWla()
        {
            try
            {
                if (mWlaWorker != null)
                {
                    mWlaWorker.CancelAsync();
                    mWlaWorker.Dispose();
                }

                mWlaWorker = new WlaConnector();

                mWlaWorker.MsgReceived += processRadio;
                mWlaWorker.WlaConnectionRefused += WlaConnectionRefused;
                mWlaWorker.WlaConnected += OnWlaConnected;
                mWlaWorker.RunWorkerAsync();
                // Guards calls made before the constructor has created the repeater.
                if (mWlaRepeater == null)
                {
                    mWlaRepeater = new WlaRepeater();
                }
                mWlaRepeater.Init(mWlaWorker);

                Radio.init(mWlaWorker, mWlaRepeater);
            }
            catch (Exception e)
            {
                Log.TraceInfo(" - ИсключениеИнициализацииБпа  \n" + e.Message + " \n" + e.StackTrace);
            }
        }

        private void OnRepeaterConnected()
        {
            FrontNotifications.Notification(
                " DrateRia Coster Plugin готов к работе "
            );
        }

        /// <summary>
        /// The order is taken from prevOrderNumber because the binding cycle has normally finished,
        /// and mUsedOrder is back to -1, by the time a ready call is sent.
        /// </summary>
        private void ReadyNotificationNotDelivered(int costerAddr)
        {
            FrontNotifications.Error(
                "Костер " + costerAddr.ToString() + " не получил уведомления о готовности"
            );
            Log.TraceInfo(String.Format(" - НеВыполненоВызовКостер, КОСТЕР: {0}, ЗАКАЗ: {1}", costerAddr, mUsedOrder));
            Log.ActionsLog(" | " +
                DateTime.Now.ToString() +
                " | coster = " + costerAddr.ToString() +
                " | order = " + prevOrderNumber.ToString() +
                " | station = " + Settings.sGlobalSettings.charger_number.ToString() +
                " | tries = " + Settings.sGlobalSettings.coster_alert_retrains.ToString(), "nonecall", GetCafeSignature());
        }

        private void ReadyNotificationDelivered(int costerAddr) {
            Log.TraceInfo(string.Format(" + ВыполненоВызовКостер, КОСТЕР: {0}, ЗАКАЗ: {1}", costerAddr, mUsedOrder));
            Log.ActionsLog(" | " +
                DateTime.Now.ToString() +
                " | coster = " + costerAddr.ToString() +
                " | order = " + prevOrderNumber.ToString() +
                " | station = " + Settings.sGlobalSettings.charger_number.ToString(), "call", GetCafeSignature());
        }

        /// <summary>
        /// Filters radio packets before acting on them. Device-info and channel packets are logged
        /// and dropped before any station filtering. Timeout, ping and "OK" replies are dropped
        /// silently. Everything else must come from this station's charger and radio group. Only
        /// CosterOn and CosterOff then change state; other codes fall through the switch untouched.
        /// </summary>
        private void processRadio(Message msg)
        {
            try
            {
                if (msg.MSG == (int)Radio.MsgRecvCode.WlaDevInfo)
                {
                    String trans_str = msg.WLA_TRANSP_MODE > 0 ? "ON" : "OFF";
                    Log.TraceInfo(String.Format("БПАИнформация, ТИП: {0}, ДЕВАЙС: {1}, ПРОШИВКА: {2},  БИНАРНЫЙ_ПРОТОКОЛ: {3}", msg.MSG, msg.DEV_TYPE, msg.DEV_VER, trans_str));
                    return;
                }

                if (msg.MSG == (int)Radio.MsgRecvCode.WlaChannel)
                {
                    Log.TraceInfo(String.Format("БПАКанал, ТИП: {0}, КАНАЛ: {1}", msg.MSG, msg.CH));
                    return;
                }


                if (msg.MSG == (int)Radio.MsgSendCode.WlaTimeoutSetting || msg.MSG == (int)Radio.MsgRecvCode.WlaPing || msg.RES == "OK") // noise
                {
                    return;
                }

                // A negative CHR_N means the charger number is carried in DAT. For example, CHR_N
                // -1 with DAT 3 passes when charger_number is 3.
                int chargerNum = msg.CHR_N;
                if (msg.CHR_N < 0)
                {
                    chargerNum = msg.DAT;
                }

                if (chargerNum != Settings.sGlobalSettings.charger_number)
                {
                    Log.TraceInfo(String.Format(" - РадиопакетФильтрЗарстанции, ЗАР: ${0} != УСТЗАР: ${1}", chargerNum, Settings.sGlobalSettings.charger_number));
                    return;
                }
                if (msg.R_GRP != Settings.sGlobalSettings.radio_group)
                {
                    Log.TraceInfo(String.Format(" - РадиопакетФильтрРадиогруппы, ГРП: ${0} != УСТГРП: ${1}", msg.R_GRP, Settings.sGlobalSettings.radio_group));
                    return;
                }

                switch (msg.MSG)
                {
                    case (int)Radio.MsgRecvCode.CosterOn:
                        Log.TraceInfo(String.Format(" + ПринятПакетСнятКостер, ТИП: {0}, КОСТЕР: {1}, ЗАРЯДКА: {2}", msg.MSG, msg.SRC_AD, chargerNum));
                        Log.ActionsLog(" | " +
                            DateTime.Now.ToString() +
                            " | coster = " + msg.SRC_AD.ToString() +
                            " | station = " + chargerNum.ToString(), "hangup", GetCafeSignature());
                        // A coster was taken off the charger. Any remembered waiting coster and
                        // earlier activation targets are discarded, and the activation
                        // notification goes to this coster only.
                        mWaitingCoster = -1;
                        mActivateNotifier.ResetCosters();
                        mActivateNotifier.NotifyCoster(msg.SRC_AD);
                        break;
                    case (int)Radio.MsgRecvCode.CosterOff:
                        Log.TraceInfo(String.Format(" + ПринятПакетПовешенКостер, ТИП: {0}, КОСТЕР:  {1}, ЗАРЯДКА: {2}", msg.MSG, msg.SRC_AD, chargerNum));
                        Log.ActionsLog(" | " +
                            DateTime.Now.ToString() +
                            " | coster = " + msg.SRC_AD.ToString() +
                            " | station = " + chargerNum.ToString(), "hangdown", GetCafeSignature());
                        // Only the coster that activated with no pending order resets the attach
                        // notifier when it is returned; other returned costers are only logged.
                        if (mWaitingCoster == msg.SRC_AD)
                        {
                            mAttachNotifier.ResetCosters();
                            mWaitingCoster = -1;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.TraceInfo(String.Format(" - ИсключениеОбработкиРадиопакета ${0} \n{1} \n{2}", msg, e.Message, e.StackTrace));
            }
        }

        public void printUser(IUser user)
        {
            Log.TraceInfo("user = " + user.ToString() +
                    " user.Name = " + user.Name +
                    " user.IsSessionOpen = " + user.IsSessionOpen.ToString());
        }

        /// <summary>
        /// Runs on the STA thread started by the constructor. It logs the plugin version, runs the
        /// log upload synchronously before subscribing, logs every user with a session marker, and
        /// then subscribes to host events. Every subscription goes into subscriptions so Dispose
        /// can cancel it.
        /// </summary>
        private void EntryPoint() {
            Log.TraceInfo(string.Format("СборкаПлагина {0}", typeof(Front).Assembly.GetName().Version));

            UploadLogsToRemote();


            var users = PluginContext.Operations.GetUsers();

            foreach (var user in users) {
                Log.TraceInfo("[ " + (user.IsSessionOpen ? " + " : " - ") + user.Name + " " + user.Id.ToString() + " ] ");
            }

            // Kitchen order changes drive the ready call, and bill order changes drive the start
            // and abandonment of a binding cycle.
            var readyOrdersDisposable = PluginContext.Notifications
                .KitchenOrderChanged
                .Subscribe(order => ProcessKitchenOrder(order, PluginContext.Operations));
            subscriptions.Add(readyOrdersDisposable);

            var unreadyOrdersDisposable = PluginContext.Notifications
                .OrderChanged
                .Subscribe(order => ProcessBillOrder(order, PluginContext.Operations));
            subscriptions.Add(unreadyOrdersDisposable);

            subscriptions.Add(PluginContext.Notifications
                .UserChanged
                .Subscribe(user => OnUserChanged(user)));

            subscriptions.Add(PluginContext.Notifications
                .UserSessionChanged
                .Subscribe(sessionUser => OnUserSessionChanged(sessionUser)));

            subscriptions.Add(PluginContext.Notifications
                .CafeSessionOpening
                .Subscribe(x => CafeSessionOpening(x.Item1)));

            subscriptions.Add(PluginContext.Notifications
                .CafeSessionClosing
                .Subscribe(x => CafeSessionClosing(x.Item1)));

            subscriptions.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(currentUser => OnCurrentUserChanged(currentUser)));
        }



        /// <summary>
        /// Does nothing unless use_remote_vault is set. It first checks the remote folder named
        /// after the plugin by listing it over FTP. If that fails, it tries to create the folder
        /// and treats the attempt as successful only when the server answers PathnameCreated. Then
        /// it uploads every local file whose name ends in today's yyyyMMdd date plus ".log". A
        /// failed file is logged and skipped, so the remaining files are still tried.
        /// </summary>
        public static void UploadLogsToRemote() {
            // The local actions-log folder sits under the APPDATA folder and ends with the plugin
            // name in upper case plus "_ACTIONS".
            string filePath = Environment.GetEnvironmentVariable("APPDATA") + "\\iiko\\CashServer\\Logs\\";
            string pluginname = "BribeZa".ToUpper() + "_ACTIONS";
            filePath += pluginname + "\\";
            Log.TraceInfo("filePath = " + filePath);
            if (Settings.sGlobalSettings.use_remote_vault) {
                WebClient req = new WebClient();
                Log.TraceInfo(" + USE REMOTE VAULT,  Settings.sGlobalSettings.user = " + Settings.sGlobalSettings.remote_vault_user);
                req.Credentials = new NetworkCredential(Settings.sGlobalSettings.remote_vault_user, Settings.sGlobalSettings.remote_vault_password);
                // A port of zero or below falls back to 21, the standard FTP port.
                int port_ftp = Settings.sGlobalSettings.remote_vault_port; if (port_ftp <= 0) { port_ftp = 21; }
                string host_ftp = Settings.sGlobalSettings.remote_vault_host;
                // An empty host stops the upload before any request is made.
                if (host_ftp.Length == 0) { Log.TraceInfo(" - CANNOT UPLOAD TO EMPTY HOST : " + string.Format("ftp://{0}:{1}", host_ftp, port_ftp)); return; }
                string path_to_dir = string.Format("ftp://{0}:{1}/{2}",host_ftp, port_ftp, pluginname);
                bool readable = false; bool readableAfterCreating = false;
                try
                {
                    WebRequest readReq = WebRequest.Create(path_to_dir);
                    readReq.Credentials = req.Credentials;
                    try
                    {
                        Log.TraceInfo(" + READ FTP DIR : " + path_to_dir);
                        readReq.Method = WebRequestMethods.Ftp.ListDirectory;
                        FtpWebResponse webResponse = ((FtpWebResponse)readReq.GetResponse());
                        Log.TraceInfo("webResponse = "+webResponse + "|" + webResponse.StatusCode);
                        webResponse.Close();
                        readable = true;
                    }
                    catch (Exception e0) { Log.TraceInfo(" - CANNOT READ FTP DIR : " + path_to_dir + "|" + e0.Message); readable = false; }
                }
                catch (Exception e00) { Log.TraceInfo(" - CANNOT READ FTP DIR WITH CREDENTIALS : " + path_to_dir + "|" + e00.Message); readable = false; }

                // The directory is created only when listing failed, which covers both a missing
                // folder and a failed connection.
                if (!readable) {
                    try
                    {
                        WebRequest writeRequest = WebRequest.Create(path_to_dir);
                        writeRequest.Credentials = req.Credentials;
                        writeRequest.Method = WebRequestMethods.Ftp.MakeDirectory;
                        FtpWebResponse webResponse = ((FtpWebResponse)writeRequest.GetResponse());
                        Log.TraceInfo("webResponse = " + webResponse + "|" + webResponse.StatusCode);
                        webResponse.Close();
                        if (webResponse.StatusCode != FtpStatusCode.PathnameCreated)
                        {
                            Log.TraceInfo(" - CANNOT CREATE FTP DIR : " + path_to_dir); readableAfterCreating = false;
                        }
                        else
                        {
                            Log.TraceInfo(" + CREATE FTP DIR : " + path_to_dir); readableAfterCreating = true;
                        }
                    }
                    catch (Exception ee) { Log.TraceInfo(" - CANNOT CREATE FTP DIR WITH CREDENTIALS : " + path_to_dir + "|" + ee.Message); readableAfterCreating = false; }

                }

                // Either a readable or a newly created remote folder allows the upload. A missing
                // local folder stops it.
                if (readable | readableAfterCreating)
                {
                    if (!Directory.Exists(filePath))
                    {
                        Log.TraceInfo(" - LOGDIR NOT EXIST! : " + filePath);
                        return;
                    }
                    var di = new DirectoryInfo(filePath);
                    FileInfo[] filesBefore = di.GetFiles("*" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    Log.TraceInfo(" + LOGDIR USE FILES : *" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    
                    foreach (FileInfo fi in filesBefore) {
                        try
                        {
                            Log.TraceInfo(" + UPLOAD : " + filePath + fi.Name + " TO " + path_to_dir + "/" + fi.Name);
                            req.UploadFile(path_to_dir + "/" + fi.Name, filePath + fi.Name);
                        }
                        catch (Exception efti) { Log.TraceInfo(" - CANNOT UPLOAD WITH CREDENTIALS : " + filePath + fi.Name + " TO " + path_to_dir + "/" + fi.Name + "|" + efti.Message); }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the action-log signature from the first point of sale of the host terminal, the
        /// charger number and today's date. For example, point "Hall" and charger 3 give
        /// "Hall_STATION3_" followed by yyyyMMdd. FirstOrDefault returns null when the terminal has
        /// no point of sale.
        /// </summary>
        public static string GetCafeSignature()
        {
            string frontTerminalName = PluginContext.Operations.GetHostTerminalPointsOfSale().FirstOrDefault().Name;
            return String.Concat(frontTerminalName + "_STATION" + Settings.sGlobalSettings.charger_number.ToString(), "_", DateTime.Now.ToString("yyyyMMdd"));
        }

        public void OnUserSessionChanged(IReadOnlyList<IUser> sessionUser) {
            Log.TraceInfo("user = " + sessionUser.ToString());
        }

        public void OnCurrentUserChanged(IUser changedCurrentUser) {
            Log.TraceInfo(changedCurrentUser
                .ToString());
        }

        /// <summary>
        /// Opening and closing a cafe session both clear the local waiter binding and the per-order
        /// binding set. The next bill event then shows the missing-waiter message from
        /// CheckWaiterBinding.
        /// </summary>
        private void CafeSessionOpening(IReceiptPrinter printer)
        {
            Log.TraceInfo("");
            mKitchensFree.Clear();
            mSetForCheckingBinding.Clear();
            WaiterBindManager.SetBindFromLocal(null);
        }

        private void CafeSessionClosing(IReceiptPrinter printer)
        {
            Log.TraceInfo("");
            WaiterBindManager.SetBindFromLocal(null);
            mKitchensFree.Clear();
            mSetForCheckingBinding.Clear();
        }

        public void OnUserChanged(Resto.Front.Api.Data.Common.EntityChangedEventArgs<IUser> newUser)
        {
            Log.TraceInfo("user.Entity = " + newUser.Entity.ToString()
                + " user.EventType.ToString() = " + newUser.EventType.ToString());
        }

        /// <summary>
        /// Settings are written back on shutdown, so values changed at run time are persisted.
        /// </summary>
        public void Dispose()
        {
            Log.TraceInfo("ОстанавливаетсяПлагин");
            WaiterBindManager.SetBindFromLocal(null);
            Settings.writeToFile(Settings.sGlobalSettings, Settings.SETTINGS_FILE);
            subscriptions.Dispose();
        }


        /// готов
        private static bool IsReadyOrderItemStatus(KitchenOrderItemProcessingStatus status)
        {
            return (status == KitchenOrderItemProcessingStatus.Prepared)
                    || (status == KitchenOrderItemProcessingStatus.Issued);
        }

        private static bool IsProcessingStatus(KitchenOrderItemProcessingStatus status)
        {
            return (status == KitchenOrderItemProcessingStatus.New)
                    || (status == KitchenOrderItemProcessingStatus.Pending)
                    || (status == KitchenOrderItemProcessingStatus.Cooking)
                    || (status == KitchenOrderItemProcessingStatus.Served)
                    || (status == KitchenOrderItemProcessingStatus.Transferred);
        }

        /// <summary>
        /// Reacts to order changes by their status and event-type names compared as strings. An
        /// Updated order in Bill status from the locally bound waiter starts a binding cycle. This
        /// requires that no cycle is pending, the order is not the last finished one, it is not
        /// already in mSetForCheckingBinding, and its service type is Common. An Updated order in
        /// New status from the same waiter, with items, while a cycle is pending for a Common
        /// order, abandons that pending cycle. Updates from another waiter show an error.
        /// CheckWaiterBinding runs after every non-null order.
        /// </summary>
        private void ProcessBillOrder(Resto.Front.Api.Data.Common.EntityChangedEventArgs<IOrder> order, IOperationService operService)
        {
            Log.TraceInfo("ORDER #" + order.Entity.Number.ToString() + " " + order.EventType.ToString());
            try
            {
                if (order.Entity != null)
                {
                    Log.TraceInfo("order.Entity.Status = " + order.Entity.Status.ToString()
                            + " order.Entity.OrderType.OrderServiceType = " + order.Entity.OrderType.OrderServiceType.ToString()
                            + " order.EventType = " + order.EventType.ToString()
                            + " || order.Entity.Waiter.Name = " + order.Entity.Waiter.Name
                            + " WaiterBindManager.GetLocalBind().Item1 = " + WaiterBindManager.GetLocalBind()?.Item1);

                    Log.TraceInfo(" mUsedOrder = " + mUsedOrder.ToString()
                        + " prevOrderNumber = " + prevOrderNumber.ToString()
                        + " mSetForCheckingBinding.Contains(order.Entity.Number) = " + mSetForCheckingBinding.Contains(order.Entity.Number));
                    PrintBillOrder(order.Entity);
                    if (order.Entity.Status.ToString() == "Bill")
                    {
                        if (WaiterBindManager.GetLocalBind() != null)
                        {
                            if (order.EventType.ToString() == "Updated"
                                && order.Entity.Waiter.Name == WaiterBindManager.GetLocalBind().Item1
                                && mUsedOrder == -1
                                && prevOrderNumber != order.Entity.Number
                                && !mSetForCheckingBinding.Contains(order.Entity.Number))
                            {
                                if (order.Entity.OrderType.OrderServiceType.ToString() == "Common")
                                {
                                    // Starting a cycle arms both the login worker's control and
                                    // the activate notifier. The order is added to the set so
                                    // later Updated events for the same bill are ignored.
                                    mUsedOrder = order.Entity.Number;
                                    mLogIn.StartControlActivateCosterAfterBillOrder();
                                    mActivateNotifier.ActivateControlActivateCoster();
                                    mSetForCheckingBinding.Add(order.Entity.Number);
                                    Log.TraceInfo(String.Format(" + СформированКассовыйЗаказ, ЗАКАЗ: {0}", order.Entity.Number));
                                    Log.ActionsLog(" | " +
                                        DateTime.Now.ToString() +
                                        " | order = " + order.Entity.Number.ToString(), "bill", GetCafeSignature());
                                }
                            }
                            else
                            {
                                if (order.EventType.ToString() == "Updated")
                                {
                                    if (order.Entity.Waiter.Name != WaiterBindManager.GetLocalBind().Item1)
                                    {
                                        FrontNotifications.Error(
                                            "ЗАЙДИТЕ В ПЛАГИН R-Call ПОД СВОИМ ИМЕНЕМ."
                                        );
                                        Log.TraceInfo(String.Format(" - НесоответствиеМенеджера: ЗАКАЗ: {0}, Привязан {1} Заказ от {2}", order.Entity.Number, WaiterBindManager.GetLocalBind().Item1, order.Entity.Waiter.Name));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (order.Entity.Status.ToString() == "New")
                        {
                            if (WaiterBindManager.GetLocalBind() != null)
                            {
                                if (order.EventType.ToString() == "Updated"
                                    && order.Entity.Waiter.Name != null)
                                {
                                    if (order.Entity.Waiter.Name == WaiterBindManager.GetLocalBind().Item1)
                                    {
                                        if (order.Entity.Items.Count > 0)
                                        {
                                            if (mUsedOrder != -1)
                                            {
                                                if (order.Entity.OrderType.OrderServiceType.ToString() == "Common")
                                                {
                                                    // Abandons whatever order is pending, which need not
                                                    // be this order, and records it as the last finished
                                                    // one.
                                                    prevOrderNumber = mUsedOrder;
                                                    mUsedOrder = -1;
                                                    mLogIn.DeactivateControlActivateCosterAfterBillOrder();
                                                    mActivateNotifier.DeactivateControlActivateCoster();
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        FrontNotifications.Error(
                                            "ЗАЙДИТЕ В ПЛАГИН R-Call ПОД СВОИМ ИМЕНЕМ."
                                        );
                                    }
                                }
                            }
                        }
                    }
                    CheckWaiterBinding();
                }
            }
            catch (Exception ex)
            {
                Log.TraceInfo(" - ИсключениеСозданияЗаказа  \n" + ex.Message + " \n" + ex.StackTrace);
            }            
        }

        /// <summary>
        /// Shows a ten-second host error message while no waiter is bound to this station.
        /// </summary>
        private static void CheckWaiterBinding()
        {
            if (WaiterBindManager.GetLocalBind() == null)
            {
                PluginContext.Operations.AddErrorMessage("Плагину работы с костерами не задан менеджер. Нажмите на главном экране <Дополнения> затем <Костер плагин: Вход>", Settings.PLUGIN_NAME, TimeSpan.FromSeconds(10));
            }
        }

        /// <summary>
        /// Logging only. Any exception while formatting is swallowed so logging cannot break order
        /// processing.
        /// </summary>
        private static void PrintBillOrder(IOrder order)
        {
            var itemsStatuses = new List<string>();
            int itemsCount = 0;
            try
            {
                if (order.Items.Count > 0)
                {
                    foreach (var item in order.Items)
                    {
                        itemsCount = itemsCount + 1;
                        itemsStatuses.Add("ITEM #" + itemsCount.ToString()
                           + (item != null ? ", " + item.Status.ToString() : "")
                           + (item != null && item.Deleted ? ", " : "")
                           + (item.Waiter != null ? ", @ " + item.Waiter.Name : "")
                           + "; ");
                    }
                }
                Log.TraceInfo("ORDER #" + order.Number.ToString()
                        + (order.OriginName != null ? order.OriginName : "")
                        + (order.OrderType != null && order.OrderType.Name != null ? ": " + order.OrderType.Name : "")
                        + (order.OrderType != null ? ", " + order.OrderType.OrderServiceType.ToString() : "")
                        + ", " + order.Status.ToString()
                        + (order.Waiter != null ? ", @ " + order.Waiter.Name : "")
                        + (order.Cashier != null ? ", $ " + order.Cashier.Name : "")
                        + ";\n"
                        + (itemsStatuses.Count > 0 ? string.Join("\n", itemsStatuses) : "")
                        );
            }
            catch (Exception)
            {
            }
        }

        private static void PrintKitchenOrder(IKitchenOrder order)
        {
            var itemsStatuses = new List<string>();
            int itemsCount = 0;
            try
            {
                if (order.Items.Count > 0)
                {
                    foreach (var item in order.Items)
                    {
                        itemsCount = itemsCount + 1;
                        itemsStatuses.Add("ITEM #" + itemsCount.ToString()
                           + (item.Comment != null ? ": " + item.Comment.ToString() : "")
                           + (item.ServeGroupNumber > 0 ? " {" + item.ServeGroupNumber.ToString() + "}" : "")
                           + (item != null ? ", " + item.ProcessingStatus.ToString() : "")
                           + (item != null ? ", " + (item.Deleted ? "Deleted" : "") : "")
                           + "; ");
                    }
                }
                Log.TraceInfo("ORDER #" + order.Number.ToString()
                        + (order.OrderType != null && order.OrderType.Name != null ? ": " + order.OrderType.Name : "")
                        + (order.OrderType != null ? ", " + order.OrderType.OrderServiceType.ToString() : "")
                        + (order.Waiter != null ? ", @ " + order.Waiter.Name : "")
                        + ";\n"
                        + (itemsStatuses.Count > 0 ? string.Join("\n", itemsStatuses) : "")
                        );
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only when every item is ready or deleted, so an order with no items counts as
        /// ready.
        /// </summary>
        private static bool IsReadyOrder(IKitchenOrder order)
        {
            bool response = true;
            foreach (var item in order.Items)
            {
                response &= IsReadyOrderItemStatus(item.ProcessingStatus) || item.Deleted;
            }
            return response;
        }

        /// <summary>
        /// Only kitchen orders present in mMapOrderCoster are handled. When such an order is
        /// created or updated as fully ready and has service type Common, ReadyNotifier is sent the
        /// mapped normalized number. The entry is then removed so later updates of the same order
        /// send no second call.
        /// </summary>
        private void ProcessKitchenOrder(Resto.Front.Api.Data.Common.EntityChangedEventArgs<IKitchenOrder> order, IOperationService operService)
        {
            Log.TraceInfo("ORDER #" + order.Entity.Number.ToString() + " " + order.EventType.ToString());
            try
            {
                if (order.Entity != null)
                {
                    PrintKitchenOrder(order.Entity);
                    int orderNumber = order.Entity.Number;
                    if (mMapOrderCoster.TryGetValue(orderNumber, out int costerNum))
                    {
                        if (IsReadyOrder(order.Entity))
                        {
                            if (order.EventType.ToString() == "Created" || order.EventType.ToString() == "Updated")
                            {
                                if (order.Entity.OrderType.OrderServiceType.ToString() == "Common")
                                {
                                    Log.TraceInfo(String.Format(" + ОбработанКухонныйЗаказ {0} Привязан {1} Заказ от {2}", order.Entity.Number, WaiterBindManager.GetLocalBind()?.Item1, order.Entity.Waiter.Name));
                                    Log.TraceInfo(String.Format("ОтмечаетсяПриготовленныйЗаказ, КОСТЕР: {0}, ЗАКАЗ: {1}", costerNum, orderNumber));
                                    mReadyNotifier.NotifyCoster(costerNum);
                                    if (mMapOrderCoster.ContainsKey(orderNumber))
                                    {
                                        mMapOrderCoster.Remove(orderNumber);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.TraceInfo(String.Format(" - ВнеСпискаКостеровЗаказ: Заказ {0}, Костеры {1}", order.Entity.Number.ToString(), mMapOrderCoster));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceInfo(" - ИсключениеОбработкиКухонногоЗаказа \n" + ex.Message + " \n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps the last three digits of the order number, and maps multiples of 1000 to
        /// Settings.ZERO_FIX. For example, 1234 gives 234, 57 gives 57 and 2000 gives ZERO_FIX.
        /// </summary>
        public static int NormalizeOrderNumber(int id)
        {
            if (id % 1000 == 0 || id == 0)
            {
                return Settings.ZERO_FIX;
            }
            return id % 1000;
        }
    }
}
