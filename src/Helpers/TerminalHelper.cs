using LazyCache;
using Resto.Front.Api;

namespace Plugin.App.Helpers
{
    public static class TerminalHelper
    {
        /// <summary>
        /// True when this terminal is its group's main terminal. The answer is cached.
        /// </summary>
        public static bool IsMainTerminal(IOperationService operationService, IAppCache appCache)
        {
            return appCache.GetOrAdd(nameof(IsMainTerminal),
                () => operationService.GetHostTerminalsGroup().MainTerminal.Id == operationService.GetHostTerminal().Id);
        }
    }
}
