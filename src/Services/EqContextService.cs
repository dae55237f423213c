/*
 * Maintains the electronic queue shown on guest screens as two lists of queue items, orders in
 * progress and ready orders. The lists are built from the current kitchen orders at start-up, then
 * updated from kitchen-order and order change notifications. Kitchen-order events add items, move
 * them between the lists or drop them; order events rewrite an item's client id, guest name and
 * loyalty tag. Every change goes through NotifyChanged, which serializes the whole context, skips
 * publishing when it matches the last published JSON, and otherwise bumps Version and pushes the
 * context to DynamicContextChanged. A configuration subscription keeps a SHA-256 hash of the queue
 * config section inside that context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using LazyCache;
using Plugin.App.Extensions;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Models.ElectronicQueue;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Newtonsoft.Json;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace Plugin.App.Services
{
    /// <summary>
    /// Owns one mutable DynamicContext whose lists are changed in place. Each publish pushes that
    /// same instance, so subscribers hold the object that later handlers keep changing.
    /// </summary>
    public sealed class EqContextService : IEqContextService, IDisposable
    {
        /// <summary>
        /// Последний JSON-сериализованный контекст. Используется для определения
        /// реального изменения состояния и отсечения ложных Changed-событий.
        /// </summary>
        private string? _lastContextJson;

        /// <summary>
        /// Set in the constructor and on each configuration change. It reaches the context only
        /// when NotifyChanged copies it into DynamicContext.StaticContextHash.
        /// </summary>
        private string _staticContextHash;

        /// <summary>
        /// Only the observable side of the subject is exposed, so callers can subscribe but cannot
        /// push contexts themselves.
        /// </summary>
        public IObservable<ElectronicQueueDynamicContext> DynamicContextChanged
            => _dynamicContextChanged.AsObservable();

        public ElectronicQueueDynamicContext DynamicContext { get; private set; }

        /// <summary>
        /// A plain Subject keeps no last value. A subscriber that joins after a publish receives
        /// nothing until the next published change or a ForceNotify call.
        /// </summary>
        private readonly ISubject<ElectronicQueueDynamicContext> _dynamicContextChanged
            = new Subject<ElectronicQueueDynamicContext>();

        /// <summary>
        /// Guards list changes together with the NotifyChanged that follows them. The configuration
        /// callback is not moved to the main thread scheduler, unlike the two notification streams,
        /// so it can run alongside them.
        /// </summary>
        private readonly object _dynamicContextLock = new();

        private readonly IDisposable _kitchenOrderChangedSub;
        private readonly IDisposable _orderChangedSub;
        private readonly IDisposable _configChangedSub;
        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly IExternalDataService _externalDataService;
        private readonly INotificationService _notificationService;
        private readonly IOperationService _operationService;
        private readonly ILoyaltyService _loyaltyService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly Guid _terminalId;

        public EqContextService(
            RemoteConfigurationService<GuestScreenConfig> configurationService,
            IExternalDataService externalDataService,
            IGeneralConstantsService constantsService,
            INotificationService notificationService,
            IOperationService operationService,
            ILoyaltyService loyaltyService,
            IDeviceService deviceService,
            IAppCache appCache,
            ILogger logger)
        {
            _externalDataService = externalDataService;
            _configurationService = configurationService;
            _notificationService = notificationService;
            _operationService = operationService;
            _loyaltyService = loyaltyService;
            _appCache = appCache;
            _logger = logger;
            _terminalId = deviceService.TryGetDeviceGuid();

            // The hash is taken over the indented JSON of the ElectronicQueue config. Any change
            // to that section, even formatting of a value, yields a new hash for clients to
            // detect, and is published at once.
            _staticContextHash = _configurationService.Get().ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash();

            // On each new configuration the hash is recomputed and NotifyChanged runs under the
            // lock. A publish happens only if the serialized context now differs from the last one
            // sent.
            _configChangedSub = _configurationService.Changed
                .Subscribe(x =>
                {
                    lock (_dynamicContextLock)
                    {
                        _staticContextHash = x.ElectronicQueue.ToJson(Formatting.Indented).ToSha256Hash();
                        NotifyChanged();
                    }
                });

            // Generation is the first eight characters of a fresh Guid string, new for each
            // service instance, while Version starts at 0. The two together identify a state
            // within one run of the service.
            DynamicContext = new ElectronicQueueDynamicContext
            {
                Generation = Guid.NewGuid().ToString().Substring(0, 8),
                Version = 0,
                Queue = InitializeQueue(),
                TerminalId = _terminalId,
                ComponentKey = constantsService.ComponentKey,
                StaticContextHash = _staticContextHash
            };

            // Events are grouped by kitchen order Id and each group is throttled on its own. A
            // burst of changes to one kitchen order within 200 ms yields only its last event, and
            // other orders are not held back by it. The handler then runs on
            // RxApp.MainThreadScheduler.
            _kitchenOrderChangedSub = _notificationService.KitchenOrderChanged
                .GroupBy(args => args.Entity.Id)
                .SelectMany(orderStream => orderStream.Throttle(200.Milliseconds()))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnKitchenOrderChanged);

            // Same per-entity throttling for base orders, with a 1000 ms quiet period. These
            // events only touch client and loyalty data of items already queued.
            _orderChangedSub = _notificationService.OrderChanged
                .GroupBy(args => args.Entity.Id)
                .SelectMany(orderStream => orderStream.Throttle(1000.Milliseconds()))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(OnOrderChanged);

            _logger.Verbose("[{ServiceName}] Инциализирован контекст электронной очереди: \n{Context}",
                nameof(EqContextService), JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));

            // Принудительная передача
            NotifyChanged(true);
        }

        /// <summary>
        /// Takes kitchen orders whose every item has one of the listed statuses; a kitchen order
        /// with no items passes that check. It also requires a non-default BaseOrderId. Building
        /// each summary may also store a loyalty tag on the base order, and summaries whose base
        /// order is missing are dropped. A summary goes into each list whose check it passes, so
        /// one passing neither check is left out.
        /// </summary>
        private ElectronicQueueState InitializeQueue()
        {
            var queueOrders = _operationService
                .GetKitchenOrders()
                .Where(x => x.Items.All(i => i.ProcessingStatus is
                    KitchenOrderItemProcessingStatus.NotRequired
                    or KitchenOrderItemProcessingStatus.Processing1
                    or KitchenOrderItemProcessingStatus.Processing2
                    or KitchenOrderItemProcessingStatus.Processing3
                    or KitchenOrderItemProcessingStatus.Processing4
                    or KitchenOrderItemProcessingStatus.Processed))
                .Where(x => x.BaseOrderId != default)
                .Select(GetQueueOrderSummary)
                .Where(x => x is not null)
                .ToList();

            return new ElectronicQueueState
            {
                InProgress = queueOrders
                    .Where(x => x.IsInProgress())
                    .Select(ToQueueOrderItem)
                    .ToList(),
                Ready = queueOrders
                    .Where(x => x.IsReady())
                    .Select(ToQueueOrderItem)
                    .ToList()
            };
        }
        
        /// <summary>
        /// The client on the base order decides the path. With no client, a queued item that still
        /// carries a client id is cleared. If a tag for this client already exists on the order,
        /// the stored tag is reused without calling the loyalty service. Otherwise the loyalty
        /// service is asked once and its answer is stored on the order.
        /// </summary>
        private void OnOrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            // Если я не основной гость экран то не веду очередь и выхожу
            if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
            {
                return;
            }

            // Only the first customer id of the order is considered.
            var client = GetClient(args.Entity);
            var clientId = client?.Id;

            // Если не нашли клиента в базе, то нужно удалить клиента в очереди
            if (clientId == null)
            {
                // InProgress is searched before Ready, by base order Id. A null result means the
                // order is not queued or its item already has no client, so nothing needs
                // clearing.
                var guestId = DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId
                              ?? DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId;

                if (guestId is null)
                {
                    return;
                }

                _logger.Information("Из заказа {Num}:{Id} удалили клиента.", args.Entity.Number, args.Entity.Id);
                // Passing nulls clears ClientId, GuestName and LoyaltyTag on the queued item.
                ChangeClientInfoInQueue(args.Entity, null, null);

                return;
            }

            // Если у заказа уже есть тег лояльности из плагина гостевого, то в МП не заходим
            if (args.Entity.IsTagExists(_externalDataService, clientId.Value))
            {
                // Если тега не было, но он был добавлен в МП,
                // Лояльность меняем в базе МП но с запозданием, а Front API не дает подписаться на обновления тегов
                // The client info is rewritten only if neither list holds this client for the
                // order.
                if (DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId != clientId &&
                    DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == args.Entity.Id)?.ClientId != clientId)
                {
                    _logger.Information("Из заказа {Num}:{Id} удалили клиента.", args.Entity.Number, args.Entity.Id);
                    // The tag is read back from the order's stored data, so this path makes no
                    // loyalty service call.
                    ChangeClientInfoInQueue(args.Entity, client, args.Entity.GetClientTag(_externalDataService, clientId.Value));
                }

                return;
            }

            // Если у заказа нет тега лояльности из плагина гостевого, то заходим в МП 
            _logger.Information("Для заказа {Num}:{Id} найден клиент {ClientName}:{ClientId}, тег лояльности которого нужно проверить.",
                args.Entity.Number, args.Entity.Id, client.Name, client.Id);

            // Reached only when the order holds no tag for this client.
            var newTag = _loyaltyService.GetClientTag(clientId.Value);

            // Чтобы больше одного раза в МП не заходить.
            if (string.IsNullOrEmpty(newTag))
            {
                // Both branches store a tag for this client, a null answer becoming an empty
                // string. ChangeClientInfoInQueue below still receives the original newTag, which
                // can be null.
                args.Entity.AddClientTag(_externalDataService, string.Empty, clientId.Value);
            }
            else
            {
                args.Entity.AddClientTag(_externalDataService, newTag, clientId.Value);
            }

            // If the order has no queued item, this returns without publishing; the tag stored
            // above is still picked up when a summary is later built for the order.
            ChangeClientInfoInQueue(args.Entity, client, newTag);
        }

        /// <summary>
        /// Items are matched on the base order Id, InProgress first, and only the first match is
        /// updated. Another item of the same base order, from a different kitchen order, keeps its
        /// old client data.
        /// </summary>
        private void ChangeClientInfoInQueue(IOrder order, IClient? client, string? newTag)
        {
            lock (_dynamicContextLock)
            {
                var queueItem =
                    DynamicContext.Queue.InProgress.FirstOrDefault(x => x.Id == order.Id) ??
                    DynamicContext.Queue.Ready.FirstOrDefault(x => x.Id == order.Id);

                if (queueItem is null)
                {
                    return;
                }
                
                queueItem.ClientId = client?.Id;
                queueItem.GuestName = client?.Name;

                queueItem.LoyaltyTag = newTag;

                // If the new values equal the old ones, the serialized context is unchanged and
                // nothing is published.
                NotifyChanged();
            }
        }

        /// <summary>
        /// Decides by where the kitchen order already sits and what IsInProgress and IsReady
        /// report. Example: kitchen order K sits in InProgress and now reports ready, so it moves
        /// to Ready with a fresh StatusChangedAt. If K reports neither, it is removed. A K not yet
        /// queued is added to the list it qualifies for.
        /// </summary>
        private void OnKitchenOrderChanged(EntityChangedEventArgs<IKitchenOrder> args)
        {
            // Если я не основной гостевой экран то не веду очередь и выхожу
            if (!TerminalHelper.IsMainTerminal(_operationService, _appCache))
            {
                return;
            }
            
            _logger.Debug("[{ServiceName}] Сработало событие изменения кухонного заказа {Id}, baseOrder: {BaseNum}:{BaseId}. ProcessingStatuses: {Statuses}",
                nameof(EqContextService), args.Entity.Id, args.Entity.Number, args.Entity.BaseOrderId,
                args.Entity.Items.Select(x => x.ProcessingStatus));

            // Заказ уже есть в очереди "Готовятся"
            if (DynamicContext.Queue.InProgress.Any(x => x.KitchenOrderId == args.Entity.Id))
            {
                // Still in progress, so the queue is left as it is and nothing is published.
                if (args.Entity.IsInProgress()) return;
                if (args.Entity.IsReady())
                {
                    lock (_dynamicContextLock)
                    {
                        MoveToReady(args.Entity.Id);
                        NotifyChanged();
                    }
                }
                else
                {
                    lock (_dynamicContextLock)
                    {
                        // Neither in progress nor ready: the item leaves the queue.
                        DeleteFromInProgressQueue(args.Entity.Id);
                        NotifyChanged();
                    }
                }

                return;
            }

            // Заказ уже есть в очереди "Готовы"
            if (DynamicContext.Queue.Ready.Any(x => x.KitchenOrderId == args.Entity.Id))
            {
                if (args.Entity.IsInProgress())
                {
                    _logger.Fatal("Статус заказа {Num}:{Id} изменился с Ready на InProgress.", args.Entity.Number, args.Entity.BaseOrderId);
                    lock (_dynamicContextLock)
                    {
                        // The item returns to the end of InProgress with a new StatusChangedAt.
                        MoveToInProgress(args.Entity.Id);
                        NotifyChanged();
                    }
                }
                else if (!args.Entity.IsReady())
                {
                    lock (_dynamicContextLock)
                    {
                        DeleteFromReadyQueue(args.Entity.Id);
                        NotifyChanged();
                    }
                }
                
                // Still ready, so nothing changes and nothing is published.
                return;
            }
            
            // Если в какую-то очередь заказ не попал
            if (args.Entity.IsInProgress())
            {
                // Fetching the summary also reads the base order's client and may store a loyalty
                // tag on it.
                var queueOrderSummary = GetQueueOrderSummary(args.Entity);
                if (queueOrderSummary is null)
                {
                    _logger.WithoutSentry().Warning(
                        "Заказ кухни {Id} не попадёт в очередь т.к. базовый заказ для него не был найден", args.Entity.Id);
                    return;
                }

                var queueOrderItem = ToQueueOrderItem(queueOrderSummary);
            
                lock (_dynamicContextLock)
                {
                    // Appended at the end, so each list keeps the order in which items entered it.
                    DynamicContext.Queue.InProgress.Add(queueOrderItem);
                    NotifyChanged();
                }
            }
            // Так сделал чтобы не смотрели на этап готовки и сразу попадали в ready
            else if (args.Entity.IsReady())
            {
                _logger.Fatal("Новый заказ на кухонном экране {Num}:{Id} сразу попадёт в Ready очередь.",
                    args.Entity.Number, args.Entity.BaseOrderId);
                var queueOrderSummary = GetQueueOrderSummary(args.Entity);
                if (queueOrderSummary is null)
                {
                    _logger.WithoutSentry().Warning(
                        "Заказ кухни {Id} не попадёт в очередь т.к. базовый заказ для него не был найден", args.Entity.Id);
                    return;
                }

                var queueOrderItem = ToQueueOrderItem(queueOrderSummary);
            
                lock (_dynamicContextLock)
                {
                    DynamicContext.Queue.Ready.Add(queueOrderItem);
                    NotifyChanged();
                }
            }
        }

        /// <summary>
        /// Unlike OnOrderChanged, a tag is stored only when the loyalty service returns non-null;
        /// an empty string is stored as is. After a null answer the order stays untagged, so the
        /// next summary for it asks the service again.
        /// </summary>
        private void CheckLoyaltyTag(IOrder order, IClient? client)
        {
            if (client is null)
            {
                return;
            }

            // Если у заказа есть тег лояльности из плагина гостевого, то ничего не делаем
            if (order.IsTagExists(_externalDataService, client.Id))
            {
                return;
            }

            var newTag = _loyaltyService.GetClientTag(client.Id);
            if (newTag is not null)
            {
                order.AddClientTag(_externalDataService, newTag, client.Id);
            }
        }

        /// <summary>
        /// Handlers and the configuration callback call this while holding _dynamicContextLock; the
        /// constructor's forced call runs before any subscriber could race it.
        /// </summary>
        private void NotifyChanged(bool force = false)
        {
            // The static hash is copied in before serializing; the config subscription calls this
            // on every configuration change.
            DynamicContext.StaticContextHash = _staticContextHash;

            var newJson = JsonConvert.SerializeObject(DynamicContext);
            // Re-serializing the whole context and comparing it with the last published JSON drops
            // change events that leave the state the same.
            if (newJson == _lastContextJson && !force)
            {
                return;
            }

            // Version rises only when something is published. Example: last published Version is 4
            // and an item moves to Ready; the JSON differs, so Version becomes 5.
            DynamicContext.Version++;
            // Serialized again because Version just changed. Keeping the earlier JSON would leave
            // the old Version stored, so every later call would differ from it and publish again.
            newJson = JsonConvert.SerializeObject(DynamicContext);
            _dynamicContextChanged.OnNext(DynamicContext);

            _logger.Verbose("[{ServiceName}] Сработало событие изменения контекста электронной очереди: \n{Context}", nameof(EqContextService),
                JsonConvert.SerializeObject(DynamicContext, Formatting.Indented));

            // The stored JSON is the published context, new Version included, so the next call
            // matches it when nothing else changed.
            _lastContextJson = newJson;
        }

        /// <summary>
        /// Pushes the current instance without the JSON comparison, without changing Version and
        /// without taking the lock.
        /// </summary>
        public void ForceNotify()
        {
            _dynamicContextChanged.OnNext(DynamicContext);
        }

        /// <summary>
        /// An order with no customer ids gives Guid.Empty from FirstOrDefault and thus null.
        /// Otherwise the lookup result is returned, and callers treat it as possibly null.
        /// </summary>
        private IClient? GetClient(IOrder order)
        {
            var clientId = order.CustomerIds.FirstOrDefault();
            if (clientId == default)
            {
                return null;
            }

            return _operationService.TryGetClientById(clientId);
        }

        /// <summary>
        /// Id holds the base order Id and KitchenOrderId the kitchen order Id. Kitchen handlers
        /// search the lists by KitchenOrderId, while order handlers search by Id. StatusChangedAt
        /// is local time at creation.
        /// </summary>
        private static QueueOrderItem ToQueueOrderItem(QueueOrderSummary summary)
        {
            return new QueueOrderItem
            {
                Id = summary.BaseOrder.Id,
                KitchenOrderId = summary.KitchenOrder.Id,
                Number = summary.BaseOrder.Number,
                OrderSource = summary.BaseOrder.OriginName,
                GuestName = summary.BaseOrder.GuestName,
                ClientId = summary.BaseOrder.ClientId,
                LoyaltyTag = summary.BaseOrder.LoyaltyTag,
                StatusChangedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Returns null when the base order cannot be found. CheckLoyaltyTag runs before the tag is
        /// read, so a tag fetched just now is already in the summary.
        /// </summary>
        private QueueOrderSummary? GetQueueOrderSummary(IKitchenOrder kitchenOrder)
        {
            var order = _operationService.TryGetOrderById(kitchenOrder.BaseOrderId);
            if (order is null)
            {
                _logger.WithoutSentry().Error("Заказ кухни {Id} имел пустой базовый заказ", kitchenOrder.Id);
                return null;
            }

            var client = GetClient(order);
            CheckLoyaltyTag(order, client);

            return new QueueOrderSummary
            {
                KitchenOrder = new SimplifiedKitchenOrder
                {
                    Id = kitchenOrder.Id,
                    Items = kitchenOrder.Items.Select(item => new SimplifiedKitchenOrderItem
                    {
                        Deleted = item.Deleted,
                        ProcessingStatus = item.ProcessingStatus,
                        Processing1BeginTime = item.Processing1BeginTime,
                        Processing2BeginTime = item.Processing2BeginTime,
                        Processing3BeginTime = item.Processing3BeginTime,
                        Processing4BeginTime = item.Processing4BeginTime,
                        EstimatedCookingBeginTime = item.EstimatedCookingBeginTime,
                        ProcessingCompleteTime = item.ProcessingCompleteTime
                    }).ToList()
                },
                BaseOrder = new SimplifiedBaseOrder
                {
                    Id = order.Id,
                    Number = order.Number.ToString(),
                    OriginName = order.OriginName,
                    GuestName = client?.Name,
                    OpenTime = order.OpenTime,
                    BillTime = order.BillTime,
                    ClientId = client?.Id,
                    LoyaltyTag = client is not null ? order.GetClientTag(_externalDataService, client.Id) : null
                }
            };
        }

        /// <summary>
        /// Takes the first item with this kitchen order Id out of one list and appends it to the
        /// other with StatusChangedAt reset. Returns false and leaves both lists unchanged when no
        /// item matches.
        /// </summary>
        private bool MoveOrder(Guid kitchenOrderId, List<QueueOrderItem> from, List<QueueOrderItem> to)
        {
            var orderToMove = from.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);
            if (orderToMove == null)
                return false;

            from.Remove(orderToMove);
            orderToMove.StatusChangedAt = DateTime.Now;
            to.Add(orderToMove);

            return true;
        }

        private bool MoveToReady(Guid kitchenOrderId)
        {
            return MoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress, DynamicContext.Queue.Ready);
        }

        private bool MoveToInProgress(Guid kitchenOrderId)
        {
            return MoveOrder(kitchenOrderId, DynamicContext.Queue.Ready, DynamicContext.Queue.InProgress);
        }

        private bool DeleteFromReadyQueue(Guid kitchenOrderId)
        {
            return RemoveOrder(kitchenOrderId, DynamicContext.Queue.Ready);
        }

        private bool DeleteFromInProgressQueue(Guid kitchenOrderId)
        {
            return RemoveOrder(kitchenOrderId, DynamicContext.Queue.InProgress);
        }

        /// <summary>
        /// Removes only the first item with this kitchen order Id; returns false when none is
        /// found.
        /// </summary>
        private bool RemoveOrder(Guid kitchenOrderId, List<QueueOrderItem> source)
        {
            var orderToDelete = source.FirstOrDefault(x => x.KitchenOrderId == kitchenOrderId);
            if (orderToDelete == null)
                return false;

            source.Remove(orderToDelete);
            return true;
        }
        
        /// <summary>
        /// Ends the three subscriptions, so no further handler or configuration callbacks run after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            _kitchenOrderChangedSub?.Dispose();
            _orderChangedSub?.Dispose();
            _configChangedSub?.Dispose();
        }
    }
}
