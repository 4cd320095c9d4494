using System.Net.Http.Json;
using System.Text.Json;

namespace Torvizo.Core.Licensing;

/// <summary>Client del server delle licenze (TORVIZO_LICENSE_URL); ogni rifiuto diventa InvalidOperationException.</summary>
public sealed class LicenseServer
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static string? BaseUrl =>
        Environment.GetEnvironmentVariable("TORVIZO_LICENSE_URL") is { Length: > 0 } u ? u.TrimEnd('/') + "/" : null;

    /// <summary>Versione del consenso (rinuncia al recesso) accettato dal cliente.</summary>
    public string Waiver { get; set; } = "";

    public static bool SalesOpen => BaseUrl is not null;

    public sealed class LatestInfo
    {
        public bool Revoked { get; set; }
        public bool AutoRenew { get; set; }
        public bool Subscription { get; set; }
        public string? Key { get; set; }
    }

    public Task<LatestInfo?> LatestAsync(string key) =>
        PostAsync<LatestInfo>("latest", new { key, machineId = LicenseCodec.CurrentMachineId() }, default);

    public Task CancelRenewalAsync(string key, string machineId) =>
        PostAsync<JsonElement>("cancel-renewal", new { key, machineId }, default);

    public Task RecoverAsync(string email) => PostAsync<JsonElement>("recover", new { email = email.Trim() }, default);

    public Task ActivateAsync(string key, string machineId) =>
        PostAsync<JsonElement>("activate", new { key, machineId, waiver = Waiver }, default);

    public Task ReportUsageAsync(string? key, string machineId, long seconds, string appVersion, CancellationToken ct) =>
        PostAsync<JsonElement>("usage", new { key, machineId, seconds, appVersion }, ct);

    private static async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        var url = BaseUrl ?? throw new InvalidOperationException("Server delle licenze non configurato (TORVIZO_LICENSE_URL).");
        try
        {
            using var resp = await Http.PostAsJsonAsync(url + path, body, Json, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException(ErrorOf(text) ?? $"Il server delle licenze ha risposto {(int)resp.StatusCode} {resp.ReasonPhrase}.");
            return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
        }
        catch (HttpRequestException e) { throw new InvalidOperationException("Server delle licenze non raggiungibile: " + e.Message, e); }
        catch (OperationCanceledException e) { throw new InvalidOperationException("Il server delle licenze non ha risposto in tempo.", e); }
        catch (JsonException e) { throw new InvalidOperationException("Risposta del server delle licenze non leggibile.", e); }
    }

    private static string? ErrorOf(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e)
                && e.GetString() is { Length: > 0 } m ? m : null;
        }
        catch (JsonException) { return null; }
    }
}
