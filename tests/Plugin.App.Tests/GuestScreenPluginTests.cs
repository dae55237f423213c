/*
 * Drives the plugin against an in-memory front and checks what it publishes. The checks cover
 * which orders land in the cooking and ready lists, versions, and guest and tag fields. They also
 * cover silence on a non-main terminal or after dispose, hash changes on new configuration, forced
 * republishing and the queue rules themselves. Each test runs on a new instance, so it gets its
 * own front and its own list of published contexts. The configuration and loyalty files sit beside
 * the test binaries and are restored or deleted in Dispose, which keeps one test's writes out of
 * the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Models.ElectronicQueue;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;
using Xunit;
using static Resto.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;

namespace Plugin.App.Tests
{
    // One class, so one collection: the tests share PluginContext and the plugin's files.
    public sealed class GuestScreenPluginTests : IDisposable
    {
        private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "GuestScreenConfig.json");
        private static readonly string LoyaltyPath = Path.Combine(AppContext.BaseDirectory, "loyalty.json");

        private readonly InMemoryFront _front = new(isMainTerminal: true);
        private readonly List<ElectronicQueueDynamicContext> _published = new();
        /// <summary>
        /// Read at construction so that Dispose can put back a configuration that a test overwrote.
        /// </summary>
        private readonly string _config = File.ReadAllText(ConfigPath);
        private GuestScreenPlugin? _plugin;

        /// <summary>
        /// PluginContext is set first because the constructor reads it. Only contexts published
        /// after subscribing reach the list, not the one read from DynamicContext.
        /// </summary>
        private GuestScreenPlugin Start(InMemoryFront front)
        {
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            _plugin = new GuestScreenPlugin();
            // The plugin publishes one mutable context: keep a copy of each state.
            _plugin.EqContextService.DynamicContextChanged.Subscribe(x => _published.Add(
                JsonConvert.DeserializeObject<ElectronicQueueDynamicContext>(JsonConvert.SerializeObject(x))!));
            return _plugin;
        }

        /// <summary>Waits out the throttles until <paramref name="count"/> contexts are published; returns the last.</summary>
        private ElectronicQueueDynamicContext Published(int count)
        {
            for (var i = 0; i < 250 && _published.Count < count; i++)
            {
                Thread.Sleep(20);
            }

            Assert.Equal(count, _published.Count);
            return _published[^1];
        }

        /// <summary>
        /// Joins the numbers in the cooking and ready lists with commas, so ("1", "") means order 1
        /// is cooking and nothing is ready.
        /// </summary>
        private static (string InProgress, string Ready) Numbers(ElectronicQueueDynamicContext context)
            => (string.Join(",", context.Queue.InProgress.Select(x => x.Number)), string.Join(",", context.Queue.Ready.Select(x => x.Number)));

        /// <summary>
        /// Overwrites the whole file with one entry, dropping any earlier tags.
        /// </summary>
        private static void WriteTag(Guid clientId, string tag)
            => File.WriteAllText(LoyaltyPath, JsonConvert.SerializeObject(new Dictionary<Guid, string> { [clientId] = tag }));

        [Fact]
        public void Start_QueuesTheOpenCookingAndCookedOrders()
        {
            // Order 1 has a cooking item and a done one, so it cooks. Order 2 is all done, so it
            // is ready. Idle keeps order 3 out, and Served keeps order 4 out.
            _front.SetKitchenStatuses(1, Processing1, Processed);
            _front.SetKitchenStatuses(2, Processed, NotRequired);
            _front.SetKitchenStatuses(3, Idle);
            _front.SetKitchenStatuses(4, Served);

            var context = Start(_front).EqContextService.DynamicContext;

            Assert.Equal(1, context.Version);
            Assert.Equal(("1", "2"), Numbers(context));
            Assert.NotEqual(Guid.Empty, context.TerminalId);
            Assert.Equal("GuestScreen", context.ComponentKey);
            Assert.Matches("^[0-9a-f]{64}$", context.StaticContextHash);
        }

        [Fact]
        public void KitchenOrder_MovesThroughTheQueue()
        {
            Start(_front);
            _front.SetKitchenStatuses(1, Processing1);
            Assert.Equal(("1", ""), Numbers(Published(1)));

            // The same status again must publish nothing new within 400 ms.
            _front.SetKitchenStatuses(1, Processing1);
            Thread.Sleep(400);
            Published(1);

            _front.SetKitchenStatuses(1, Processed);
            Assert.Equal(("", "1"), Numbers(Published(2)));
            // Back from Ready to cooking.
            _front.SetKitchenStatuses(1, Processing2);
            Assert.Equal(("1", ""), Numbers(Published(3)));
            _front.SetKitchenStatuses(1, Processed);
            Published(4);
            _front.SetKitchenStatuses(1, Served);
            Assert.Equal(("", ""), Numbers(Published(5)));
            // Each publish is one version above the last, starting after the initial version 1.
            Assert.Equal([2, 3, 4, 5, 6], _published.Select(x => x.Version));
        }

        [Fact]
        public void Guest_GivesTheQueuedOrderNameIdAndStoredTag()
        {
            _front.SetKitchenStatuses(1, Processing1);
            Start(_front);
            var client = _front.SetClient(1, "Anna")!;
            // The tag is written after the client change is raised, yet the first publish is
            // expected to carry it.
            WriteTag(client.Id, "Gold");
            var item = Published(1).Queue.InProgress.Single();
            Assert.Equal(("Anna", client.Id, "Gold"), (item.GuestName, item.ClientId, item.LoyaltyTag));

            WriteTag(client.Id, "Silver");
            _front.SetClient(1, null);
            item = Published(2).Queue.InProgress.Single();
            Assert.Equal<(string?, Guid?, string?)>((null, null, null), (item.GuestName, item.ClientId, item.LoyaltyTag));

            // The file now says Silver but Gold is expected, which matches the tag kept for this
            // client in the order's external data.
            _front.SetClient(1, "Anna");
            Assert.Equal("Gold", Published(3).Queue.InProgress.Single().LoyaltyTag);
        }

        [Fact]
        public void NotMainTerminal_PublishesNoChange()
        {
            var front = new InMemoryFront(isMainTerminal: false);
            front.SetKitchenStatuses(1, Processing1);
            Start(front);
            front.SetKitchenStatuses(1, Processed);
            front.SetKitchenStatuses(2, Processing1);
            // Two changes on a non-main terminal must publish nothing within a second.
            Thread.Sleep(1000);
            Assert.Empty(_published);
        }

        [Fact]
        public void ConfigChange_PublishesNewStaticContextHash()
        {
            var hash = Start(_front).EqContextService.DynamicContext.StaticContextHash;
            // Rewriting the same text must not publish anything.
            File.WriteAllText(ConfigPath, _config);
            Thread.Sleep(400);
            Assert.Empty(_published);

            File.WriteAllText(ConfigPath, "{\"ElectronicQueue\": {\"Title\": \"Queue\"}}");
            Assert.NotEqual(hash, Published(1).StaticContextHash);
        }

        [Fact]
        public void ForceNotify_RepublishesTheSameVersion()
        {
            // Republishes with nothing changed, keeping version 1.
            Start(_front).EqContextService.ForceNotify();
            Assert.Equal(1, Published(1).Version);
        }

        [Fact]
        public void Stop_PublishesNothingAfterDispose()
        {
            var plugin = Start(_front);
            _front.SetKitchenStatuses(1, Processing1);
            Published(1);

            plugin.Dispose();
            // A change after Dispose must still leave exactly one published context 500 ms later.
            _front.SetKitchenStatuses(1, Processed);
            Thread.Sleep(500);
            Published(1);
        }

        [Fact]
        public void KitchenOrderWithoutBaseOrder_IsNotQueued()
        {
            Start(_front);
            _front.SetKitchenStatuses(1, Processing1);
            // Order 1's kitchen order outlives its deleted base order, yet only order 2 is
            // expected in the single publish.
            _front.DeleteOrder(1);
            _front.SetKitchenStatuses(2, Processing1);
            Assert.Equal(("2", ""), Numbers(Published(1)));
        }

        /// <summary>
        /// A leading minus marks a deleted item. "Processed -Processing3" is ready because the
        /// deleted cooking item is ignored, and "-Processing1" leaves no items, so it is neither.
        /// </summary>
        [Theory]
        [InlineData("Processing1 Processed NotRequired", true, false)]
        [InlineData("Processed NotRequired", false, true)]
        [InlineData("Processed -Processing3", false, true)]
        [InlineData("Processing4 Idle", false, false)]
        [InlineData("Processed Served", false, false)]
        [InlineData("-Processing1", false, false)]
        public void QueueRule_CountsTheItemsNotDeleted(string items, bool inProgress, bool ready)
        {
            var summary = new QueueOrderSummary();
            summary.KitchenOrder.Items = items.Split(' ').Select(x => new SimplifiedKitchenOrderItem
            {
                Deleted = x.StartsWith('-'),
                ProcessingStatus = Enum.Parse<KitchenOrderItemProcessingStatus>(x.TrimStart('-'))
            }).ToList();

            Assert.Equal((inProgress, ready), (summary.IsInProgress(), summary.IsReady()));
        }

        /// <summary>
        /// Restores the configuration and removes the stored tags. File.Delete does not throw when
        /// the file is absent.
        /// </summary>
        public void Dispose()
        {
            _plugin?.Dispose();
            File.WriteAllText(ConfigPath, _config);
            File.Delete(LoyaltyPath);
        }
    }
}
