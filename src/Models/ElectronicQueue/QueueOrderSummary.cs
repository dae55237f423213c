/*
 * Pairs a kitchen order snapshot with its base order. The queue rules read only the kitchen
 * order's items.
 */
namespace Plugin.App.Models.ElectronicQueue
{
    public sealed class QueueOrderSummary
    {
        public SimplifiedKitchenOrder KitchenOrder { get; set; } = new();

        public SimplifiedBaseOrder BaseOrder { get; set; } = new();
    }
}
