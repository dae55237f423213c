/*
 * Builds the plugin's whole object graph in its constructor and exposes only the queue context
 * service. The context service gets the front's operations and notifications from PluginContext,
 * which must be set before construction. It also gets the configuration service, the loyalty file,
 * the device, an in-memory cache and a console logger. Dispose releases the context service before
 * the configuration service it was built on.
 */
using System.IO;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Models.Config;
using Plugin.App.Services;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;
using Serilog.Events;
using TerminalService.Sdk.Services;

namespace Plugin.App
{
    /// <summary>
    /// The plugin's entry, created by the front. The guest screen's side subscribes to <see cref="EqContextService"/>.
    /// </summary>
    public sealed class GuestScreenPlugin : IFrontPlugin
    {
        private const string ComponentKey = "GuestScreen";

        private readonly RemoteConfigurationService<GuestScreenConfig> _configurationService;
        private readonly EqContextService _eqContextService;

        public GuestScreenPlugin()
        {
            // Both JSON files are looked up beside the plugin assembly, not in the working
            // directory.
            var folder = Path.GetDirectoryName(typeof(GuestScreenPlugin).Assembly.Location)!;
            var operations = PluginContext.Operations;

            _configurationService = new RemoteConfigurationService<GuestScreenConfig>(Path.Combine(folder, "GuestScreenConfig.json"));
            // The logger writes every level, from Verbose up, to standard error, which leaves
            // standard output free.
            _eqContextService = new EqContextService(
                _configurationService,
                new ExternalDataService(operations),
                new GeneralConstantsService(ComponentKey),
                PluginContext.Notifications,
                operations,
                new LoyaltyService(Path.Combine(folder, "loyalty.json")),
                new DeviceService(),
                new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))),
                new LoggerConfiguration().WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger());
        }

        public IEqContextService EqContextService => _eqContextService;

        public void Dispose()
        {
            _eqContextService.Dispose();
            _configurationService.Dispose();
        }
    }
}
