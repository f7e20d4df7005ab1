/*
 * Reports a file the filter refused by posting the credentials and the fields of a
 * BtfsBlockedException to the host's pc_blocked.do endpoint, with the code sent as its text token
 * from Btfs.CodeToken. Nothing is returned, and no error or cancellation reaches the caller.
 */
using System.Net.Http;

namespace GardaVio.Core;

/// <summary>
/// pc_blocked.do — 차단된 파일 신고: type/code/hash/name/path/kocsc/fk/lid/flow.
/// </summary>
public static class BlockReportClient
{
    public static async Task ReportAsync(string host, string user, string userPass,
                                         BtfsBlockedException b, string flow = "down",
                                         CancellationToken ct = default)
    {
        // Without a host or user, nothing is sent and the call just returns.
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user)) return;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["u"] = user,
                ["c"] = userPass,
                ["type"] = b.Category,
                ["code"] = Btfs.CodeToken(b.Code),
                ["hash"] = b.FileKey,
                ["name"] = b.FileName,
                ["path"] = b.LocalPath,
                ["kocsc"] = b.KocscLog,
                ["fk"] = b.FilteringKey,
                ["lid"] = b.LogId.ToString(),
                ["flow"] = flow,
            });
            using var resp = await http.PostAsync($"https://{host}/action/pc_blocked.do", form, ct);
            // The status is only logged, not checked, so a non-success response still ends the
            // call normally.
            Log.Info($"block report: {b.FileName} code={Btfs.CodeToken(b.Code)} -> {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            // 신고 실패가 다운로드/차단 판정을 막지 않게(부가 기능).
            Log.Info("block report failed (non-fatal): " + ex.Message);
        }
    }
}
