// Plays the front: reads commands from standard input (see the README) and prints each context
// that the plugin publishes as one JSON line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Plugin.App;
using Resto.Front.Api;
using Resto.Front.Api.Data.Kitchen;

// Any argument equal to --not-main makes the host terminal someone other than its group's main
// terminal.
var front = new InMemoryFront(!args.Contains("--not-main"));
// Both are set before any start command, because the plugin's constructor reads them from
// PluginContext.
PluginContext.Operations = front;
PluginContext.Notifications = front;

var loyaltyPath = Path.Combine(AppContext.BaseDirectory, "loyalty.json");
// Holds every tag given so far, by client id. The whole map is rewritten each time, so earlier
// clients keep their tags.
var tags = new Dictionary<Guid, string>();
GuestScreenPlugin? plugin = null;

string? line;
while ((line = Console.ReadLine()) is not null)
{
    try
    {
        // Splits the line into words, dropping empty entries, and matches them as list patterns.
        // For example, "order 3 Processing1 Processed" gives order 3 two items.
        switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            case ["order", var number, .. var statuses]:
                front.SetKitchenStatuses(int.Parse(number), statuses.Select(Enum.Parse<KitchenOrderItemProcessingStatus>).ToArray());
                break;
            case ["guest", var number]:
                front.SetClient(int.Parse(number), null);
                break;
            // Allows at most one tag word. "guest 3 Visitor Gold" puts that client on order 3 and
            // stores Gold, while a fourth word falls to default.
            case ["guest", var number, var name, .. var tag] when tag.Length < 2:
                var client = front.SetClient(int.Parse(number), name)!;
                if (tag is [var newTag])
                {
                    tags[client.Id] = newTag;
                    File.WriteAllText(loyaltyPath, JsonConvert.SerializeObject(tags));
                }
                break;
            // A second start, or a stop or force with no plugin running, fails its guard and is
            // reported as unreadable.
            case ["start"] when plugin is null:
                plugin = new GuestScreenPlugin();
                Console.WriteLine(JsonConvert.SerializeObject(plugin.EqContextService.DynamicContext));
                plugin.EqContextService.DynamicContextChanged.Subscribe(x => Console.WriteLine(JsonConvert.SerializeObject(x)));
                break;
            case ["stop"] when plugin is not null:
                plugin.Dispose();
                plugin = null;
                break;
            case ["force"] when plugin is not null:
                plugin.EqContextService.ForceNotify();
                break;
            case ["wait", var milliseconds]:
                Thread.Sleep(int.Parse(milliseconds));
                break;
            default:
                Console.Error.WriteLine($"Can't read: {line}");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
    {
        // Bad numbers and unknown status names end here. Any other exception ends the program.
        Console.Error.WriteLine($"Can't read: {line}");
    }
}

plugin?.Dispose();
