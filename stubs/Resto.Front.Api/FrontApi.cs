// Stand-in for Resto.Front.Api, the POS front's plugin API (not served by NuGet):
// only the members that the plugin calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    /// <summary>The entry class that the front creates.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>What the front hands to its plugins; the front sets it before it creates one.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; } = null!;

        public static INotificationService Notifications { get; set; } = null!;
    }

    public interface IOperationService
    {
        IReadOnlyList<IKitchenOrder> GetKitchenOrders();

        IOrder? TryGetOrderById(Guid orderId);

        IClient? TryGetClientById(Guid clientId);

        ITerminal GetHostTerminal();

        ITerminalsGroup GetHostTerminalsGroup();

        string? TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddOrderExternalData(IOrder order, string key, string value);
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged { get; }

        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public sealed class EntityChangedEventArgs<T>(T entity)
    {
        public T Entity { get; } = entity;
    }

    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface ITerminalsGroup
    {
        ITerminal MainTerminal { get; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient
    {
        Guid Id { get; }

        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        string? OriginName { get; }

        DateTime OpenTime { get; }

        DateTime? BillTime { get; }

        IReadOnlyList<Guid> CustomerIds { get; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderItemProcessingStatus
    {
        Idle,
        Processing1,
        Processing2,
        Processing3,
        Processing4,
        Processed,
        Served,
        NotRequired
    }

    public interface IKitchenOrder
    {
        Guid Id { get; }

        int Number { get; }

        Guid BaseOrderId { get; }

        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        bool Deleted { get; }

        KitchenOrderItemProcessingStatus ProcessingStatus { get; }

        DateTime? Processing1BeginTime { get; }

        DateTime? Processing2BeginTime { get; }

        DateTime? Processing3BeginTime { get; }

        DateTime? Processing4BeginTime { get; }

        DateTime? EstimatedCookingBeginTime { get; }

        DateTime? ProcessingCompleteTime { get; }
    }
}
