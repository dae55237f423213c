/*
 * Snapshots a base order for the queue, with its number as text and optional origin, guest, client
 * and loyalty tag.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class SimplifiedBaseOrder
    {
        public Guid Id { get; set; }

        public string Number { get; set; } = string.Empty;

        public string? OriginName { get; set; }

        public string? GuestName { get; set; }

        public DateTime OpenTime { get; set; }

        public DateTime? BillTime { get; set; }

        public Guid? ClientId { get; set; }

        public string? LoyaltyTag { get; set; }
    }
}
