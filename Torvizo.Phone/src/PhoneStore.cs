using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvizo.Core.Common;

namespace Torvizo.Phone;

/// <summary>Paired-device registry: name, model, the hashed bearer token and last-seen time.</summary>
public sealed class PhoneStore
{
    private readonly string _settingsFile, _devicesFile;
    private readonly object _sync = new();
    private PhoneSettings _settings;
    private List<PairedDevice> _devices;

    public PhoneStore(string phoneDir)
    {
        Directory.CreateDirectory(phoneDir);
        Dir = phoneDir;
        _settingsFile = Path.Combine(phoneDir, "settings.json");
        _devicesFile = Path.Combine(phoneDir, "devices.json");
        _settings = JsonFile.Read(_settingsFile, () => new PhoneSettings());
        _devices = JsonFile.Read(_devicesFile, () => new List<PairedDevice>());
    }

    public string Dir { get; }
    public event Action? Changed;

    /// <summary>
    /// Returns a copy so callers cannot change the stored settings without going through
    /// SaveSettings.
    /// </summary>
    public PhoneSettings Settings { get { lock (_sync) return Clone(_settings); } }
    public void SaveSettings(PhoneSettings s)
    {
        // The caller's object is cloned so later edits to it do not leak into the stored settings.
        lock (_sync) { _settings = Clone(s); JsonFile.Write(_settingsFile, _settings); }
        // Raised outside the lock so handlers can call back into the store without holding it.
        Changed?.Invoke();
    }

    public IReadOnlyList<PairedDevice> Devices { get { lock (_sync) return _devices.Select(Clone).ToList(); } }

    /// <summary>Registers a new device and returns (device, raw token — shown once, not stored).</summary>
    public (PairedDevice Device, string Token) AddDevice(string name, string model)
    {
        // 32 random bytes give a 44-character Base64 token; only its hash is kept, so a lost token
        // cannot be recovered.
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        PairedDevice dev;
        lock (_sync)
        {
            var folder = Fmt.SafeFileName(string.IsNullOrWhiteSpace(name) ? model : name);
            // Duplicate folder names get a numbered suffix compared case-insensitively: "Pixel",
            // then "Pixel (2)", "Pixel (3)".
            var n = folder; var i = 2;
            while (_devices.Any(d => string.Equals(d.FolderName, n, StringComparison.OrdinalIgnoreCase))) n = folder + " (" + i++ + ")";
            dev = new PairedDevice { Name = name, Model = model, TokenHash = Hash(token), FolderName = n };
            _devices.Add(dev);
            JsonFile.Write(_devicesFile, _devices);
            dev = Clone(dev);
        }
        Changed?.Invoke();
        return (dev, token);
    }

    /// <summary>Returns the device whose stored hash matches the raw token (constant-time-ish), touching last-seen.</summary>
    public PairedDevice? Authenticate(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var h = Hash(token);
        lock (_sync)
        {
            // Both sides are 64-character lowercase hex strings, so the byte lengths match and the
            // comparison time does not depend on where they differ.
            var d = _devices.FirstOrDefault(x => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(x.TokenHash), Encoding.ASCII.GetBytes(h)));
            if (d is null) return null;
            // Last-seen is changed in memory only; it reaches disk the next time the device list
            // is written.
            d.LastSeenUtc = DateTime.UtcNow;
            return Clone(d);
        }
    }

    public void UpdateDevice(Guid id, Action<PairedDevice> update)
    {
        lock (_sync)
        {
            var d = _devices.FirstOrDefault(x => x.Id == id);
            if (d is null) return;
            // The callback runs under the lock on the stored instance, so it must not call back
            // into the store.
            update(d);
            JsonFile.Write(_devicesFile, _devices);
        }
        Changed?.Invoke();
    }

    public void RemoveDevice(Guid id)
    {
        lock (_sync) { _devices.RemoveAll(d => d.Id == id); JsonFile.Write(_devicesFile, _devices); }
        Changed?.Invoke();
    }

    private static string Hash(string token) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// JSON round-trip gives a deep copy using the same options as the files on disk.
    /// </summary>
    private static T Clone<T>(T o) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(o, JsonFile.Options), JsonFile.Options)!;
}
