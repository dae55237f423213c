/*
 * Holds the two lists the guest screen shows, orders cooking and orders ready, each starting
 * empty.
 */
using System.Collections.Generic;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class ElectronicQueueState
    {
        public List<QueueOrderItem> InProgress { get; set; } = new();

        public List<QueueOrderItem> Ready { get; set; } = new();
    }
}
