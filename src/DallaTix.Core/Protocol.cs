/*
 * Holds the shared network settings (updates base address, camelCase case-insensitive JSON
 * options, client factory) and fetches the server status. The status is reduced to null whenever
 * it is unreachable, malformed, incomplete or not recent.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DallaTix.Core;

public static class Protocol
{
    /// <summary>
    /// Relative names such as "status.json" resolve against this base, so an override needs a
    /// trailing slash, or its last segment gets replaced.
    /// </summary>
    public static readonly Uri Updates = new(Environment.GetEnvironmentVariable("DALLATIX_UPDATES") ?? "https://updates.launcher.example/");
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public static HttpClient CreateClient()
    {
        // Redirects are not followed, so a 3xx response comes back as it is; each request gets a
        // 45-second ceiling.
        return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
    }

    public static async Task<ServerStatus?> StatusAsync(HttpClient client, CancellationToken token)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Whichever comes first, caller cancellation or the 5-second limit, ends the read, and
            // the filter below turns that into null.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));

            var status = JsonSerializer.Deserialize<ServerStatus>(
                await UpdateEngine.ReadLimitedAsync(client, new Uri(Updates, "status.json"), 4 * 1024, timeout.Token),
                Json);
            // A null Players value passes because the comparison with null is false; a status
            // stamped four minutes ago, or two minutes ahead, is rejected.
            if (status?.Online is null || status.UpdatedAt is null || status.Players < 0
                || DateTimeOffset.UtcNow - status.UpdatedAt > TimeSpan.FromMinutes(3)
                || status.UpdatedAt > DateTimeOffset.UtcNow.AddMinutes(1))
                return null;
            return status;
        }
        catch (Exception ex) when (
            ex is HttpRequestException or IOException or JsonException or OperationCanceledException)
        {
            // Only these failure types become null; any other exception still reaches the caller.
            return null;
        }
    }
}
