/*
 * Fetches the user's packet balance and flat-plan end by posting the credentials as a form to the
 * host's pc_account.do endpoint and reading the JSON reply into an AccountInfo. Both field readers
 * tolerate missing or oddly typed fields. Any failure, including a non-success status or a
 * cancellation, comes back only as null plus a log line.
 */
using System.Net.Http;
using System.Text.Json;

namespace GardaVio.Core;

public sealed class AccountInfo
{
    public long Packet;
    public long FreePacket;
    /// <summary>
    /// Sum of paid and free packets; for example, packet 100 and freepacket 5 give 105.
    /// </summary>
    public long Remaining => Packet + FreePacket;
    public string FlatEnd = "";
}

/// <summary>
/// pc_account.do — 계정·플랜 조회.
/// POST + 폼필드(u=ID, c=패스워드). JSON {packet, freepacket, flatEnd} + id.
/// id!=0 또는 조회 실패면 null.
/// </summary>
public static class AccountClient
{
    public static async Task<AccountInfo?> FetchAsync(string host, string user, string userPass,
                                                      CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["u"] = user, ["c"] = userPass });
            using var resp = await http.PostAsync($"https://{host}/action/pc_account.do", form, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A missing id reads as 0, so a reply without one counts as success, while any nonzero
            // id means the account was rejected.
            if (GetLong(root, "id") != 0) return null;
            return new AccountInfo
            {
                Packet = GetLong(root, "packet"),
                FreePacket = GetLong(root, "freepacket"),
                FlatEnd = GetStr(root, "flatEnd"),
            };
        }
        catch (Exception ex)
        {
            Log.Info("account fetch failed (non-fatal): " + ex.Message);
            return null;
        }
    }

    private static long GetLong(JsonElement e, string name)
    {
        // Numbers too large for a long and strings that don't parse both fall back to 0, so "120"
        // and 120 both read as 120.
        if (!e.TryGetProperty(name, out var v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetInt64(out var n) ? n : 0,
            JsonValueKind.String => long.TryParse(v.GetString(), out var n) ? n : 0,
            _ => 0,
        };
    }
    private static string GetStr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}
