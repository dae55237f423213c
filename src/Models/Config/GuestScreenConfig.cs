/*
 * Gives the configuration file's shape. ElectronicQueue is free-form JSON and is an empty object
 * by default.
 */
using Newtonsoft.Json.Linq;

namespace Plugin.App.Models.Config
{
    public sealed class GuestScreenConfig
    {
        public JObject ElectronicQueue { get; set; } = new();
    }
}
