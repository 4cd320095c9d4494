/*
 * Describes an update announcement deserialised from JSON, mapping camel-case keys onto
 * properties. Strings default to empty so that missing keys never produce null. The exception is
 * MinVersion, which stays null when absent.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torvizo.Core.Common;

namespace Torvizo.App.Services;

public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
    [JsonPropertyName("notes")] public string Notes { get; set; } = "";
    [JsonPropertyName("minVersion")] public string? MinVersion { get; set; }
    [JsonPropertyName("installer")] public string Installer { get; set; } = "";
    [JsonPropertyName("installerSha256")] public string InstallerSha256 { get; set; } = "";
}
