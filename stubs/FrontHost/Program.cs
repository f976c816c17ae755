// Stand-in for iikoFront, the host program that loads the plug-in: it fills PluginContext with console services
// and creates BribeZa.Plugin, as iikoFront does after its own licence check. It checks and grants no licence.
// Commands on stdin: login NAME | menu [N] | order NUMBER STATUS WAITER | kitchen NUMBER WAITER STATUS... | shift open|close | quit
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public class FileLog : ILog
    {
        private readonly string mPath;
        private readonly object mLock = new object();

        public FileLog(string path)
        {
            mPath = path;
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string kind, string message)
        {
            lock (mLock)
            {
                File.AppendAllText(mPath, $"{DateTime.Now:HH:mm:ss.fff} {kind} {message}\n");
            }
        }
    }

    public class ConsoleViewManager : IViewManager
    {
        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex)
        {
            Console.WriteLine("ВЫБОР: " + title);
            for (int i = 0; i < items.Count; i++)
            {
                Console.WriteLine($"  {i}: {items[i].Replace("\n", " ")}");
            }
            // The preselected index is ignored, unlike iikoFront's chooser, which opens with that
            // item selected; any reply that is not a listed index, including end of input, gives
            // -1.
            return int.TryParse(Console.ReadLine(), out int chosen) && chosen >= 0 && chosen < items.Count ? chosen : -1;
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            Console.WriteLine($"ВОПРОС: {title}: {message.Replace("\n", " ")} (y/n)");
            return (Console.ReadLine() ?? "").Trim().ToLower() == "y";
        }
    }

    public class Printer : IReceiptPrinter
    {
    }

    public class Named : IUser, ITerminal, IPointOfSale
    {
        public Named(string name)
        {
            Name = name;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public bool IsSessionOpen { get; set; }
    }

    public class OrderType : IOrderType
    {
        public string Name => "Обычный заказ";
        public OrderServiceType OrderServiceType => OrderServiceType.Common;
    }

    public class Order : IOrder, IOrderItem, IKitchenOrder, IKitchenOrderItem
    {
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public string OriginName => null;
        public IOrderType OrderType { get; } = new OrderType();
        public IUser Waiter { get; set; }
        public IUser Cashier => Waiter;
        /// <summary>
        /// Each order lists itself as its single item, so every order here has exactly one
        /// undeleted item with status Added and the order's own waiter, unlike an iikoFront order,
        /// which holds its real dishes.
        /// </summary>
        public IReadOnlyList<IOrderItem> Items => new[] { this };
        IReadOnlyList<IKitchenOrderItem> IKitchenOrder.Items => KitchenItems;
        public List<IKitchenOrderItem> KitchenItems { get; } = new List<IKitchenOrderItem>();
        OrderItemStatus IOrderItem.Status => OrderItemStatus.Added;
        public bool Deleted => false;
        public string Comment => null;
        public int ServeGroupNumber => 0;
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    }

    public class Operations : IOperationService
    {
        public readonly List<Named> Users = new List<Named>();
        public readonly List<(string caption, Action<(IViewManager, IReceiptPrinter)> callback)> Buttons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            Buttons.Add((caption, callback));
            // Returns null, unlike iikoFront, where the returned object removes the button when
            // disposed; a caller that disposes this result gets a NullReferenceException here.
            return null;
        }

        public IReadOnlyList<IUser> GetUsers() => Users.ToList();
        /// <summary>
        /// Each call builds a new terminal with a fresh Id, so the Id differs between calls, unlike
        /// iikoFront's single host terminal with a fixed Id; points of sale below behave the same
        /// way.
        /// </summary>
        public ITerminal GetHostTerminal() => new Named("Терминал 1");
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => new[] { new Named("Зал") };
        /// <summary>
        /// The timeout is ignored here: the message is only written to the console, never shown for
        /// a time on screen as iikoFront does.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan timeout) => Console.WriteLine($"УВЕДОМЛЕНИЕ [{source}]: {message}");
        public void AddErrorMessage(string message, string source, TimeSpan timeout) => Console.WriteLine($"ОШИБКА [{source}]: {message}");
        public void AddWarningMessage(string message, string source, TimeSpan timeout) => Console.WriteLine($"ПРЕДУПРЕЖДЕНИЕ [{source}]: {message}");
    }

    public class Notifications : INotificationService
    {
        public readonly Subject<EntityChangedEventArgs<IKitchenOrder>> Kitchen = new Subject<EntityChangedEventArgs<IKitchenOrder>>();
        public readonly Subject<EntityChangedEventArgs<IOrder>> Orders = new Subject<EntityChangedEventArgs<IOrder>>();
        public readonly Subject<EntityChangedEventArgs<IUser>> Users = new Subject<EntityChangedEventArgs<IUser>>();
        public readonly Subject<IReadOnlyList<IUser>> Sessions = new Subject<IReadOnlyList<IUser>>();
        public readonly Subject<(IReceiptPrinter, IViewManager)> Opening = new Subject<(IReceiptPrinter, IViewManager)>();
        public readonly Subject<(IReceiptPrinter, IViewManager)> Closing = new Subject<(IReceiptPrinter, IViewManager)>();
        public readonly Subject<IUser> Current = new Subject<IUser>();

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => Kitchen;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => Orders;
        public IObservable<EntityChangedEventArgs<IUser>> UserChanged => Users;
        public IObservable<IReadOnlyList<IUser>> UserSessionChanged => Sessions;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening => Opening;
        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => Closing;
        public IObservable<IUser> CurrentUserChanged => Current;
    }

    public static class Program
    {
        public static void Main()
        {
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            var operations = new Operations();
            var notifications = new Notifications();
            PluginContext.Log = new FileLog("front-host.log");
            PluginContext.Operations = operations;
            PluginContext.Notifications = notifications;
            var plugin = new BribeZa.Plugin();
            var view = new ConsoleViewManager();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    switch (words[0])
                    {
                        case "login":
                            var user = FindUser(operations, words[1]);
                            user.IsSessionOpen = true;
                            notifications.Sessions.OnNext(operations.GetUsers());
                            notifications.Current.OnNext(user);
                            break;
                        case "menu":
                            if (words.Length == 1)
                                for (int i = 0; i < operations.Buttons.Count; i++)
                                    Console.WriteLine($"  {i}: {operations.Buttons[i].caption.Replace("\n", " ")}");
                            else
                                operations.Buttons[int.Parse(words[1])].callback((view, new Printer()));
                            break;
                        case "order":
                            var order = new Order { Number = int.Parse(words[1]), Status = (OrderStatus)Enum.Parse(typeof(OrderStatus), words[2]), Waiter = FindUser(operations, words[3]) };
                            notifications.Orders.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));
                            break;
                        case "kitchen":
                            var kitchen = new Order { Number = int.Parse(words[1]), Waiter = FindUser(operations, words[2]) };
                            foreach (var status in words.Skip(3))
                                kitchen.KitchenItems.Add(new Order { ProcessingStatus = (KitchenOrderItemProcessingStatus)Enum.Parse(typeof(KitchenOrderItemProcessingStatus), status) });
                            notifications.Kitchen.OnNext(new EntityChangedEventArgs<IKitchenOrder>(EntityEventType.Updated, kitchen));
                            break;
                        case "shift":
                            (words[1] == "open" ? notifications.Opening : notifications.Closing).OnNext((new Printer(), view));
                            break;
                        case "quit":
                            plugin.Dispose();
                            Environment.Exit(0);
                            break;
                        default:
                            Console.WriteLine("Неизвестная команда: " + line);
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Ошибка команды: " + e.Message);
                }
            }
            plugin.Dispose();
            Environment.Exit(0);
        }

        private static Named FindUser(Operations operations, string name)
        {
            var user = operations.Users.FirstOrDefault(u => u.Name == name);
            if (user == null)
            {
                user = new Named(name);
                operations.Users.Add(user);
            }
            return user;
        }
    }
}
