/*
 * Snapshots a kitchen order: its id and all its items, deleted ones included.
 */
using System;
using System.Collections.Generic;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class SimplifiedKitchenOrder
    {
        public Guid Id { get; set; }

        public List<SimplifiedKitchenOrderItem> Items { get; set; } = new();
    }
}
