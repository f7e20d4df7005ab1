using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GardaVio.Core;

// "오류 로그 보내기": POST the tail of the diagnostics log plus some env fields
// to the PC endpoint (action/pc_log.do). Returns the "ticket" from the reply,
// or null on failure.
public static class LogSender
{
    /// <summary>
    /// The limit counts UTF-16 chars of the combined text, not bytes.
    /// </summary>
    private const int TailChars = 256 * 1024;   // server-side payload stays sane regardless of log size

    public static async Task<string> SendAsync(string host, string userId, string note, bool auto = false)
    {
        try
        {
            var log = ReadTail();
            // A placeholder keeps the log field non-empty when neither file exists.
            if (log.Length == 0) log = "(empty log)";
            // A blank host falls back to a fixed default host.
            var h = string.IsNullOrWhiteSpace(host) ? "www.alvovia.co.kr" : host;
            var url = $"https://{h}/action/pc_log.do";
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var form = new Dictionary<string, string>
            {
                ["u"] = userId ?? "",
                ["v"] = UpdateService.CurrentVersionText(),
                ["os"] = RuntimeInformation.OSDescription,
                ["note"] = note ?? "",
                ["auto"] = auto ? "1" : "0",     // distinguishes automatic uploads from user-initiated sends
                ["log"] = log,                 // the log itself travels as a normal form field (no file upload)
            };
            // Non-2xx replies are not thrown; any body without a ticket yields null.
            using var resp = await http.PostAsync(url, new FormUrlEncodedContent(form));
            var body = await resp.Content.ReadAsStringAsync();
            // parse {"ticket":"…"} without pulling in a JSON dependency for this tiny shape
            var m = Regex.Match(body, "\"ticket\"\\s*:\\s*\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (Exception e) { Log.Error("log send failed", e); return null; }
    }

    private static string ReadTail()
    {
        var sb = new StringBuilder();
        sb.Append(SafeRead(Log.FilePath + ".1"));   // rotated part first (chronological)
        sb.Append(SafeRead(Log.FilePath));
        var s = sb.ToString();
        // Keeps the newest part: the last 256K chars of the rotated file followed by the current
        // file.
        return s.Length <= TailChars ? s : s[^TailChars..];
    }

    private static string SafeRead(string p)
    {
        try
        {
            if (!File.Exists(p)) return "";
            using var fs = new FileStream(p, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            using var r = new StreamReader(fs);
            return r.ReadToEnd();
        }
        catch { return ""; }
    }
}
