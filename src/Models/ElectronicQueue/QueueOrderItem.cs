/*
 * Describes one queued order as shown. The tests expect its guest name, client id and loyalty tag
 * to be null when the order has no client.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class QueueOrderItem
    {
        public Guid Id { get; set; }

        public Guid KitchenOrderId { get; set; }

        public string Number { get; set; } = string.Empty;

        public string? OrderSource { get; set; }

        public string? GuestName { get; set; }

        public Guid? ClientId { get; set; }

        public string? LoyaltyTag { get; set; }

        public DateTime StatusChangedAt { get; set; }
    }
}
