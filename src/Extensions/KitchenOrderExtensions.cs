using System.Collections.Generic;
using System.Linq;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Extensions
{
    public static class KitchenOrderExtensions
    {
        public static bool IsInProgress(this IKitchenOrder order)
            => IsInProgress(CountedStatuses(order.Items.Select(x => (x.Deleted, x.ProcessingStatus))));

        public static bool IsReady(this IKitchenOrder order)
            => IsReady(CountedStatuses(order.Items.Select(x => (x.Deleted, x.ProcessingStatus))));

        public static bool IsInProgress(this QueueOrderSummary summary)
            => IsInProgress(CountedStatuses(summary.KitchenOrder.Items.Select(x => (x.Deleted, x.ProcessingStatus))));

        public static bool IsReady(this QueueOrderSummary summary)
            => IsReady(CountedStatuses(summary.KitchenOrder.Items.Select(x => (x.Deleted, x.ProcessingStatus))));

        private static List<KitchenOrderItemProcessingStatus> CountedStatuses(
            IEnumerable<(bool Deleted, KitchenOrderItemProcessingStatus Status)> items)
        {
            return items.Where(x => !x.Deleted).Select(x => x.Status).ToList();
        }

        private static bool IsReady(List<KitchenOrderItemProcessingStatus> statuses)
        {
            return statuses.Count > 0 && statuses.All(x => x is
                KitchenOrderItemProcessingStatus.Processed
                or KitchenOrderItemProcessingStatus.NotRequired);
        }

        private static bool IsInProgress(List<KitchenOrderItemProcessingStatus> statuses)
        {
            return statuses.Any(IsCooking) && statuses.All(x => IsCooking(x) || x is
                KitchenOrderItemProcessingStatus.NotRequired
                or KitchenOrderItemProcessingStatus.Processed);
        }

        private static bool IsCooking(KitchenOrderItemProcessingStatus status)
        {
            return status is
                KitchenOrderItemProcessingStatus.Processing1
                or KitchenOrderItemProcessingStatus.Processing2
                or KitchenOrderItemProcessingStatus.Processing3
                or KitchenOrderItemProcessingStatus.Processing4;
        }
    }
}
