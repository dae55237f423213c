/*
 * Snapshots one kitchen item. The queue rules read its deleted flag and status; the nullable times
 * record when each cooking stage began, the estimated start and the completion.
 */
using System;
using Resto.Front.Api.Data.Kitchen;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class SimplifiedKitchenOrderItem
    {
        public bool Deleted { get; set; }

        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }

        public DateTime? Processing1BeginTime { get; set; }

        public DateTime? Processing2BeginTime { get; set; }

        public DateTime? Processing3BeginTime { get; set; }

        public DateTime? Processing4BeginTime { get; set; }

        public DateTime? EstimatedCookingBeginTime { get; set; }

        public DateTime? ProcessingCompleteTime { get; set; }
    }
}
