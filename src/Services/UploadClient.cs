/*
 * Sends import payloads and token checks to the API with bearer authentication. All instances
 * share one static HttpClient, configured once in the static constructor.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Artisync.Models;

namespace Artisync.Services;

public sealed class UploadClient
{
    private static readonly HttpClient _http;

    static UploadClient()
    {
        // The 120-second timeout and the User-Agent apply to every request. The User-Agent is
        // built from the first three parts of the assembly version, or "0" when there is none.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"Artisync/{ver}");
    }

    public async Task<(ImportResponse? resp, string rawBody, int statusCode)>
        UploadAsync(string endpoint, string token, ImportPayload payload)
    {
        // Null members are dropped from the JSON, so optional fields the parser left null never
        // reach the server.
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });

        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Network failures and timeouts are not caught and propagate to the caller. Any HTTP
        // status, success or not, is returned together with its body.
        using var res = await _http.SendAsync(req);
        var body = await res.Content.ReadAsStringAsync();

        ImportResponse? resp = null;
        // A body that is not valid JSON leaves resp null, while the raw body and status still come
        // back.
        try { resp = JsonSerializer.Deserialize<ImportResponse>(body); } catch { }

        return (resp, body, (int)res.StatusCode);
    }

    /// <summary>
    /// GET /api/ping.php avec Bearer — vérifie la validité du token.
    /// </summary>
    public async Task<(bool ok, int statusCode)> PingAsync(
        string endpoint, string token, CancellationToken ct = default)
    {
        // PingAsync never throws; a status of 0 means the request itself failed or was cancelled.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await _http.SendAsync(req, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            if (!res.IsSuccessStatusCode) return (false, (int)res.StatusCode);

            try
            {
                using var doc = JsonDocument.Parse(body);
                // Success requires a 2xx status and a JSON body whose ok field is true. A
                // non-boolean ok makes GetBoolean throw, and the catch turns that into false.
                return (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.GetBoolean(),
                        (int)res.StatusCode);
            }
            catch { return (false, (int)res.StatusCode); }
        }
        catch { return (false, 0); }
    }
}
