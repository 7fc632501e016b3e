using System.Text;
using System.Text.Json;

namespace LiveFlow.Services;

public static partial class LicenseService
{
    /// <summary>Posts the key to each server address in order; the first one that answers decides.
    /// An empty key is CheckServerAsync's reachability probe.</summary>
    private static async Task<(bool active, string? message, string? token, bool reachable)> PostAsync(string key)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["key"] = key, ["hwid"] = Hwid, ["version"] = AppVersion });
        foreach (var url in ServerUrls)
        {
            string answer;
            try
            {
                using var response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"));
                answer = await response.Content.ReadAsStringAsync();
            }
            catch { continue; }
            SetOnline(true);
            try
            {
                using var doc = JsonDocument.Parse(answer);
                var root = doc.RootElement;
                bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
                string? message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                string? token = root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                return (active, message, token, true);
            }
            catch { return (false, null, null, true); }
        }
        SetOnline(false);
        return (false, "The LiveFlow server could not be reached. Check the connection and try again.", null, false);
    }
}
