/*
 * Sorts a kitchen order, live or as a QueueOrderSummary snapshot, into the queue's cooking list,
 * its ready list or neither. Each overload reduces the order to the statuses of its non-deleted
 * items and passes them to the same two rules, so both forms are sorted alike. No status list
 * meets both rules, since ready allows no cooking item and in progress needs one.
 */
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Extensions
{
    public static class KitchenOrderExtensions
    {
        public static bool IsInProgress(this IKitchenOrder order) => IsInProgress(CountedStatuses(order));

        public static bool IsReady(this IKitchenOrder order) => IsReady(CountedStatuses(order));

        public static bool IsInProgress(this QueueOrderSummary summary) => IsInProgress(CountedStatuses(summary));

        public static bool IsReady(this QueueOrderSummary summary) => IsReady(CountedStatuses(summary));

        // Deleted items don't count.
        private static List<KitchenOrderItemProcessingStatus> CountedStatuses(IKitchenOrder order)
            => order.Items.Where(x => !x.Deleted).Select(x => x.ProcessingStatus).ToList();

        private static List<KitchenOrderItemProcessingStatus> CountedStatuses(QueueOrderSummary summary)
            => summary.KitchenOrder.Items.Where(x => !x.Deleted).Select(x => x.ProcessingStatus).ToList();

        /// <summary>
        /// An empty list, from no items or only deleted ones, is never ready. Served or Idle
        /// anywhere also blocks it.
        /// </summary>
        private static bool IsReady(List<KitchenOrderItemProcessingStatus> statuses)
        {
            return statuses.Count > 0 && statuses.All(x => x is
                KitchenOrderItemProcessingStatus.Processed
                or KitchenOrderItemProcessingStatus.NotRequired);
        }

        /// <summary>
        /// Processing2 with Processed gives true. Processing4 with Idle gives false, because Idle
        /// is neither cooking nor done.
        /// </summary>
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
