// Stand-in for Plugin.Sdk, the maker's shared plugin SDK (not served by NuGet): only the members
// that the plugin calls.
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Interfaces
{
    public interface IGeneralConstantsService
    {
        string ComponentKey { get; }
    }

    public interface IExternalDataService
    {
        string? TryGetOrderExternalDataByKey(IOrder order, string key);

        void AddOrderExternalData(IOrder order, string key, string value);
    }
}

namespace Plugin.Sdk.Services
{
    public sealed class GeneralConstantsService(string componentKey) : IGeneralConstantsService
    {
        public string ComponentKey => componentKey;
    }

    /// <summary>The order external data kept by the front.</summary>
    public sealed class ExternalDataService(IOperationService operationService) : IExternalDataService
    {
        public string? TryGetOrderExternalDataByKey(IOrder order, string key)
            => operationService.TryGetOrderExternalDataByKey(order, key);

        public void AddOrderExternalData(IOrder order, string key, string value)
            => operationService.AddOrderExternalData(order, key, value);
    }

    /// <summary>
    /// The configuration read from a JSON file. When the file changes it is read again and the new
    /// value is published on <see cref="Changed"/>, which replays nothing on subscribe.
    /// </summary>
    public sealed class RemoteConfigurationService<T> : IDisposable where T : class
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;
        private readonly Subject<T> _changed = new();
        private T _value;

        public RemoteConfigurationService(string path)
        {
            _path = Path.GetFullPath(path);
            _value = Read() ?? throw new InvalidDataException($"No configuration in {_path}");
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path)!, Path.GetFileName(_path));
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
            _watcher.EnableRaisingEvents = true;
        }

        public IObservable<T> Changed => _changed;

        public T Get() => _value;

        private T? Read() => JsonConvert.DeserializeObject<T>(File.ReadAllText(_path));

        private void Reload()
        {
            T? value;
            try
            {
                value = Read();
            }
            // A file that is being written is read again on its next change.
            catch (Exception e) when (e is IOException or JsonException)
            {
                return;
            }

            if (value is not null)
            {
                _value = value;
                _changed.OnNext(value);
            }
        }

        public void Dispose() => _watcher.Dispose();
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class SdkExtensions
    {
        public static string ToJson(this object value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting);

        /// <summary>Hex SHA-256 of the UTF-8 text.</summary>
        public static string ToSha256Hash(this string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);

        /// <summary>The same logger, marking its events to be kept out of error reporting.</summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }
}
