// Stand-in for the POS front itself: an in-memory front that holds orders, their kitchen orders,
// clients, the host terminal and its group, and the orders' external data, and raises the
// front's notifications when its own methods change an order. The example and the tests drive it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api
{
    public sealed class InMemoryFront : IOperationService, INotificationService
    {
        private readonly ConcurrentDictionary<Guid, Order> _orders = new();
        // Kitchen orders by the id of their base order.
        private readonly ConcurrentDictionary<Guid, KitchenOrder> _kitchenOrders = new();
        // Clients by name.
        private readonly ConcurrentDictionary<string, Client> _clients = new();
        private readonly ConcurrentDictionary<(Guid OrderId, string Key), string> _externalData = new();
        private readonly Subject<EntityChangedEventArgs<IKitchenOrder>> _kitchenOrderChanged = new();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new();
        private readonly Terminal _hostTerminal = new(Guid.NewGuid());
        private readonly TerminalsGroup _hostTerminalsGroup;

        public InMemoryFront(bool isMainTerminal)
        {
            _hostTerminalsGroup = new TerminalsGroup(isMainTerminal ? _hostTerminal : new Terminal(Guid.NewGuid()));
        }

        public IObservable<EntityChangedEventArgs<IKitchenOrder>> KitchenOrderChanged => _kitchenOrderChanged;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders() => _kitchenOrders.Values.OrderBy(x => x.Number).ToList();

        public IOrder? TryGetOrderById(Guid orderId) => _orders.GetValueOrDefault(orderId);

        public IClient? TryGetClientById(Guid clientId) => _clients.Values.FirstOrDefault(x => x.Id == clientId);

        public ITerminal GetHostTerminal() => _hostTerminal;

        public ITerminalsGroup GetHostTerminalsGroup() => _hostTerminalsGroup;

        public string? TryGetOrderExternalDataByKey(IOrder order, string key) => _externalData.GetValueOrDefault((order.Id, key));

        public void AddOrderExternalData(IOrder order, string key, string value) => _externalData[(order.Id, key)] = value;

        /// <summary>Opens order <paramref name="number"/> unless it is open already.</summary>
        public IOrder OpenOrder(int number)
        {
            var order = _orders.Values.FirstOrDefault(x => x.Number == number);
            if (order is not null)
            {
                return order;
            }

            order = new Order(number);
            _orders[order.Id] = order;
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return order;
        }

        /// <summary>The order stays deleted; its kitchen order stays behind.</summary>
        public void DeleteOrder(int number) => _orders.TryRemove(_orders.Values.First(x => x.Number == number).Id, out _);

        /// <summary>Opens order <paramref name="number"/> if it is new and sets its kitchen order's items.</summary>
        public void SetKitchenStatuses(int number, params KitchenOrderItemProcessingStatus[] statuses)
        {
            var kitchenOrder = _kitchenOrders.GetOrAdd(OpenOrder(number).Id, id => new KitchenOrder(id, number));
            var now = DateTime.Now;
            kitchenOrder.Items = statuses.Select(x => new KitchenOrderCookingItem(x, now)).ToList();
            _kitchenOrderChanged.OnNext(new EntityChangedEventArgs<IKitchenOrder>(kitchenOrder));
        }

        /// <summary>Puts the client named <paramref name="name"/> on order <paramref name="number"/>, or takes the client off for null.</summary>
        public IClient? SetClient(int number, string? name)
        {
            var order = (Order)OpenOrder(number);
            var client = name is null ? null : _clients.GetOrAdd(name, x => new Client(Guid.NewGuid(), x));
            order.CustomerIds = client is null ? [] : [client.Id];
            _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));
            return client;
        }

        private sealed class Order(int number) : IOrder
        {
            public Guid Id { get; } = Guid.NewGuid();

            public int Number => number;

            public string? OriginName => null;

            public DateTime OpenTime { get; } = DateTime.Now;

            public DateTime? BillTime => null;

            public IReadOnlyList<Guid> CustomerIds { get; set; } = [];
        }

        private sealed class KitchenOrder(Guid baseOrderId, int number) : IKitchenOrder
        {
            public Guid Id { get; } = Guid.NewGuid();

            public int Number => number;

            public Guid BaseOrderId => baseOrderId;

            public IReadOnlyList<IKitchenOrderCookingItem> Items { get; set; } = [];
        }

        /// <summary>An item that reached its status at <paramref name="at"/>; each stage it went through has that time.</summary>
        private sealed class KitchenOrderCookingItem(KitchenOrderItemProcessingStatus status, DateTime at) : IKitchenOrderCookingItem
        {
            public bool Deleted => false;

            public KitchenOrderItemProcessingStatus ProcessingStatus => status;

            public DateTime? Processing1BeginTime => Reached(KitchenOrderItemProcessingStatus.Processing1);

            public DateTime? Processing2BeginTime => Reached(KitchenOrderItemProcessingStatus.Processing2);

            public DateTime? Processing3BeginTime => Reached(KitchenOrderItemProcessingStatus.Processing3);

            public DateTime? Processing4BeginTime => Reached(KitchenOrderItemProcessingStatus.Processing4);

            public DateTime? EstimatedCookingBeginTime => null;

            public DateTime? ProcessingCompleteTime => Reached(KitchenOrderItemProcessingStatus.Processed);

            private DateTime? Reached(KitchenOrderItemProcessingStatus stage)
                => status >= stage && status != KitchenOrderItemProcessingStatus.NotRequired ? at : null;
        }

        private sealed record Client(Guid Id, string Name) : IClient;

        private sealed record Terminal(Guid Id) : ITerminal;

        private sealed record TerminalsGroup(ITerminal MainTerminal) : ITerminalsGroup;
    }
}
