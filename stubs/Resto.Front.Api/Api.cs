// Stand-in for Resto.Front.Api, iikoFront's plug-in API: only the types and members the plug-in calls.
// It implements nothing of the host; stubs/FrontHost does.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IReadOnlyList<IUser> GetUsers();
        ITerminal GetHostTerminal();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        void AddNotificationMessage(string message, string source, TimeSpan timeout);
        void AddErrorMessage(string message, string source, TimeSpan timeout);
        void AddWarningMessage(string message, string source, TimeSpan timeout);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IObservable<EntityChangedEventArgs<IUser>> UserChanged { get; }
        IObservable<IReadOnlyList<IUser>> UserSessionChanged { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
        IObservable<IUser> CurrentUserChanged { get; }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        /// <summary>
        /// The module id is dropped and nothing here reads this attribute, so, unlike iikoFront, no
        /// licence module is checked before the plug-in is created.
        /// </summary>
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex);
        bool ShowYesNoPopup(string title, string message);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        bool IsSessionOpen { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        string Name { get; }
    }

    public interface IPointOfSale
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill }

    public enum OrderServiceType { Common }

    public enum OrderItemStatus { Added }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceType OrderServiceType { get; }
    }

    public interface IOrderItem
    {
        OrderItemStatus Status { get; }
        bool Deleted { get; }
        IUser Waiter { get; }
    }

    public interface IOrder
    {
        int Number { get; }
        OrderStatus Status { get; }
        string OriginName { get; }
        IOrderType OrderType { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        IReadOnlyList<IOrderItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus { New, Pending, Cooking, Prepared, Served, Transferred, Issued }

    public interface IKitchenOrderItem
    {
        string Comment { get; }
        int ServeGroupNumber { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        bool Deleted { get; }
    }

    public interface IKitchenOrder
    {
        int Number { get; }
        IOrderType OrderType { get; }
        IUser Waiter { get; }
        IReadOnlyList<IKitchenOrderItem> Items { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}
