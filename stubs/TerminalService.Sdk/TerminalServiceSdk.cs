// Stand-in for TerminalService.Sdk, the maker's terminal service, a separate program (not served
// by NuGet). The loyalty service stands in for the loyalty platform: tags come from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Interfaces
{
    public interface IDeviceService
    {
        Guid TryGetDeviceGuid();
    }

    public interface ILoyaltyService
    {
        string? GetClientTag(Guid clientId);
    }
}

namespace TerminalService.Sdk.Services
{
    /// <summary>This machine's GUID, derived from its name; Guid.Empty when it has none.</summary>
    public sealed class DeviceService : IDeviceService
    {
        public Guid TryGetDeviceGuid()
        {
            var name = Environment.MachineName;
            return string.IsNullOrEmpty(name) ? Guid.Empty : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
        }
    }

    /// <summary>Client tags from a JSON file of client id to tag; null when the client has none.</summary>
    public sealed class LoyaltyService(string path) : ILoyaltyService
    {
        public string? GetClientTag(Guid clientId)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var tags = JsonConvert.DeserializeObject<Dictionary<Guid, string>>(File.ReadAllText(path));
            return tags?.GetValueOrDefault(clientId);
        }
    }
}
