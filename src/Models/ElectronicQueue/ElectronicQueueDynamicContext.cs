/*
 * Holds the context published to the guest screen. The tests expect Version to start at 1 and
 * StaticContextHash to be 64 lowercase hex characters.
 */
using System;

namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class ElectronicQueueDynamicContext
    {
        public string Generation { get; set; } = string.Empty;

        public int Version { get; set; }

        public ElectronicQueueState Queue { get; set; } = new();

        public Guid TerminalId { get; set; }

        public string ComponentKey { get; set; } = string.Empty;

        public string StaticContextHash { get; set; } = string.Empty;
    }
}
