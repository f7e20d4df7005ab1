/*
 * A line-based TCP command client. Commands are sent as CP949 lines ending in CRLF, and each reply
 * is one or more lines that begin with a two-digit code, where a dash in the third column marks a
 * continuation line. ConnectAsync must run first and sends fixed startup bytes, after which
 * validation, login and query commands share that one channel. A download opens a second TCP
 * connection to an endpoint the server announces, streams the file to disk, and then reads one
 * more reply on the command channel to decide success.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace GardaVio.Core;

public sealed class FreepopClient : IDisposable
{
    /// <summary>
    /// Reply codes are compared against the first two characters of each reply line;
    /// DownloadFileAsync accepts 12, 15 and 20 as acceptance of a download verb.
    /// </summary>
    public const int DefaultPort = 29999;
    public const int ReplyDataOpen = 12;
    public const int ReplyFileOk = 15;
    public const int ReplyPending = 21;     // RES resume accepted
    public const int ReplyEpasv = 29;
    public const int ReplySuccess = 20;
    public const int ReplyNormalError = 53;
    public const int ReplySeriousError = 51;
    private static readonly byte[] StartupBytes = { 0x1B, 0x01, (byte)'p', 0x08, 0x13, 0x01, 0x0E, 0x1B, 0x0D, 0x0A };
    private static readonly Encoding Cp949;

    private TcpClient? _cmd;
    private NetworkStream? _cmdStream;
    /// <summary>
    /// Holds command-channel bytes that have been received but not yet consumed; it persists
    /// between reads so data after one CRLF survives into the next line.
    /// </summary>
    private readonly List<byte> _rx = new();
    /// <summary>
    /// Kept so that a data endpoint reported with an empty or all-zero address falls back to the
    /// command host.
    /// </summary>
    private string _host = "";

    public int[] MagicPds { get; private set; } = Array.Empty<int>();

    /// <summary>
    /// Code page 949 is not built into modern .NET, so the code-pages provider must be registered
    /// before GetEncoding(949) can succeed instead of throwing.
    /// </summary>
    static FreepopClient()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp949 = Encoding.GetEncoding(949);
    }

    public bool Connected => _cmd?.Connected ?? false;

    public int UpMode { get; private set; }
    public int DnMode { get; private set; }

    public async Task ConnectAsync(string host, int port = DefaultPort, CancellationToken ct = default)
    {
        _host = host;
        _cmd = new TcpClient { NoDelay = true };
        await _cmd.ConnectAsync(host, port, ct);
        _cmdStream = _cmd.GetStream();
        await _cmdStream.WriteAsync(StartupBytes, ct);
        await _cmdStream.FlushAsync(ct);
    }

    public async Task<bool> ValidateClientAsync(string version = "0", CancellationToken ct = default)
    {
        var (code, msg) = await SendAsync("ccc " + version, ct);
        if (code != ReplySuccess) return false;
        // Message tokens map in order to UpMode, DnMode and a comma list of magic values, so "2 1
        // 3,7" gives UpMode 2, DnMode 1 and MagicPds [3,7]. Tokens that are absent leave the
        // earlier values unchanged.
        var t = msg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length >= 1) UpMode = ParseInt(t[0]);
        if (t.Length >= 2) DnMode = ParseInt(t[1]);
        if (t.Length >= 3) MagicPds = t[2].Split(',', StringSplitOptions.RemoveEmptyEntries).Select(ParseInt).ToArray();
        Log.Info($"ccc ok: UPMODE={UpMode} DNMODE={DnMode} magicPds=[{string.Join(",", MagicPds)}]");
        return true;
    }

    public async Task<bool> LoginAsync(string user, string userPass, int loginFlag = 1, CancellationToken ct = default)
    {
        var (code, _) = await SendAsync($"lgn {loginFlag} {user} {userPass}", ct);
        return code == ReplySuccess;
    }

    public async Task<string?> CheckPacketsAsync(CancellationToken ct = default)
    {
        var (code, msg) = await SendAsync("chp", ct);
        return code == ReplySuccess ? msg : null;
    }

    public async Task<string?> GetServerTimeAsync(CancellationToken ct = default)
    {
        var (code, msg) = await SendAsync("tim", ct);
        return code == ReplySuccess ? msg : null;
    }

    public enum DownloadVerb { Packet, Free, Flat }
    /// <summary>
    /// Any undefined value cast to DownloadVerb falls back to the packet token.
    /// </summary>
    private static string VerbToken(DownloadVerb v) => v switch
    {
        DownloadVerb.Packet => "pdo",
        DownloadVerb.Free => "fre",
        DownloadVerb.Flat => "fdo",
        _ => "pdo"
    };

    /// <summary>Optionally issues "RES offset" for resume, then the verb (+args). {args} is sent after the verb.
    /// Sends "piv" first to obtain the EPASV data endpoint.
    /// </summary>
    public async Task<bool> DownloadFileAsync(DownloadVerb verb, string args, string localPath, long expectedSize,
        long resumeOffset = 0, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        if (_cmdStream == null) throw new InvalidOperationException("not connected");

        // The data endpoint is requested and connected before RES or the verb is sent, so the data
        // socket already exists once the verb is accepted.
        var (pivCode, pivMsg) = await SendAsync("piv", ct);
        if (pivCode != ReplyEpasv) return false;
        if (!TryParseEpasv(pivMsg, out string ip, out int port)) return false;
        if (string.IsNullOrEmpty(ip) || ip == "0.0.0.0") ip = _host;

        using var data = new TcpClient { NoDelay = true };
        await data.ConnectAsync(ip, port, ct);
        var dataStream = data.GetStream();

        try
        {
            long startAt = 0;
            if (resumeOffset > 0)
            {
                var (rc, rmsg) = await SendAsync($"RES {resumeOffset}", ct);
                // The start position comes from the server's reply, not from the requested offset.
                // On rejection startAt stays 0, so the file is recreated and the whole transfer is
                // written.
                if (rc == ReplyPending) startAt = ParseLong(rmsg);
                else Log.Error($"RES rejected (code {rc}); restarting from 0");
            }

            var (vcode, _) = await SendAsync(VerbToken(verb) + " " + args, ct);
            // Returning here still closes the data connection through the using declaration and
            // the finally block.
            if (vcode != ReplyFileOk && vcode != ReplyDataOpen && vcode != ReplySuccess) return false;

            // Create truncates an existing file, while OpenOrCreate keeps the earlier bytes so the
            // seek below continues writing from the accepted offset.
            FileMode mode = startAt > 0 ? FileMode.OpenOrCreate : FileMode.Create;
            FileStream fs;
            try
            {
                fs = new FileStream(localPath, mode, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new InvalidOperationException("파일을 저장할 수 없습니다 (디스크/권한 확인): " + Path.GetFileName(localPath), ex);
            }
            await using (fs)
            {
                if (startAt > 0) fs.Seek(startAt, SeekOrigin.Begin);

                var buffer = new byte[64 * 1024];
                // Because total starts at the resume point, progress reports the absolute file
                // position; resuming at 1000 and then reading 500 bytes reports 1500.
                long total = startAt;
                while (true)
                {
                    // With a positive expectedSize, reading stops once the count reaches it even
                    // if the socket stays open; with zero or less, reading continues until the
                    // server closes the data connection.
                    if (expectedSize > 0 && total >= expectedSize) break;
                    int n;
                    try
                    {
                        n = await dataStream.ReadAsync(buffer, ct);
                    }
                    catch (Exception ex) when (ex is IOException || ex is SocketException)
                    {
                        throw new InvalidOperationException("전송 중 연결이 끊겼습니다. 네트워크를 확인하세요.", ex);
                    }
                    if (n <= 0) break;
                    try
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, n), ct);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        throw new InvalidOperationException("파일 쓰기 실패 (저장 공간 부족/디스크 오류): " + Path.GetFileName(localPath), ex);
                    }
                    total += n;
                    progress?.Report(total);
                }
                await fs.FlushAsync(ct);
            }

            // After the data ends, the server's final reply on the command channel decides the
            // result, and only code 20 counts as success.
            var (closeRc, _) = await ReadReplyAsync(ct);
            return closeRc == ReplySuccess;
        }
        finally
        {
            await dataStream.DisposeAsync();
        }
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        try
        {
            // Sending end is best effort: any failure is swallowed and Dispose still runs.
            if (Connected) await WriteCommandAsync("end", ct);
        }
        catch { }
        finally { Dispose(); }
    }

    private async Task<(int code, string message)> SendAsync(string command, CancellationToken ct)
    {
        await WriteCommandAsync(command, ct);
        return await ReadReplyAsync(ct);
    }

    private async Task WriteCommandAsync(string command, CancellationToken ct)
    {
        if (_cmdStream == null) throw new InvalidOperationException("not connected");
        var bytes = Cp949.GetBytes(command + "\r\n");
        await _cmdStream.WriteAsync(bytes, ct);
        await _cmdStream.FlushAsync(ct);
    }

    private async Task<(int code, string message)> ReadReplyAsync(CancellationToken ct)
    {
        int code = 0;
        var msg = new StringBuilder();
        while (true)
        {
            // For example, "20-abc" followed by "20 def" gives code 20 and message "abc def". A
            // line whose first two characters parse to 0 keeps the previous code, and an empty
            // line at end of stream yields code 0 and ends the loop.
            var line = await ReadLineAsync(ct);
            if (line.Length >= 2)
            {
                int c = ParseInt(line.Substring(0, 2));
                if (c != 0) code = c;
            }
            if (line.Length > 3) msg.Append(line.AsSpan(3)).Append(' ');
            var dash = line.Length > 2 ? line[2] : ' ';
            if (dash != '-') break;
        }
        return (code, msg.ToString().Trim());
    }

    private async Task<string> ReadLineAsync(CancellationToken ct)
    {
        if (_cmdStream == null) throw new InvalidOperationException("not connected");
        var chunk = new byte[1024];
        while (true)
        {
            // A line ends only at CR followed by LF; the CRLF is dropped and any bytes after it
            // stay in _rx for the next call.
            int idx = IndexOfCrLf(_rx);
            if (idx >= 0)
            {
                var s = Cp949.GetString(_rx.GetRange(0, idx).ToArray());
                _rx.RemoveRange(0, idx + 2);
                return s;
            }
            int n = await _cmdStream.ReadAsync(chunk, ct);
            // At end of stream any partial line is returned as it is, and an empty buffer gives an
            // empty string.
            if (n <= 0)
            {
                if (_rx.Count == 0) return "";
                var s = Cp949.GetString(_rx.ToArray());
                _rx.Clear();
                return s;
            }
            for (int i = 0; i < n; i++) _rx.Add(chunk[i]);
        }
    }

    private static int IndexOfCrLf(List<byte> b)
    {
        for (int i = 0; i + 1 < b.Count; i++) if (b[i] == '\r' && b[i + 1] == '\n') return i;
        return -1;
    }

    private static bool TryParseEpasv(string msg, out string ip, out int port)
    {
        ip = "";
        port = 0;
        // The reply is expected as "address,port". A port above 65535 is wrapped by subtracting
        // 65536, so 70000 becomes 4464; zero, negative or still out-of-range values such as 200000
        // fail.
        var parts = msg.Trim().Split(',');
        if (parts.Length < 2) return false;
        ip = parts[0].Trim();
        long lo = ParseLong(parts[1]);
        if (lo > 65535) lo -= 65536;
        port = (int)lo;
        return port > 0 && port <= 65535;
    }

    /// <summary>
    /// Both helpers parse only the leading run of digits and minus signs and return 0 when that run
    /// is not a valid number: "12abc" gives 12, while "3-" gives 0.
    /// </summary>
    private static int ParseInt(string s) => int.TryParse(new string(s.Trim().TakeWhile(c => char.IsDigit(c) || c == '-').ToArray()), out var v) ? v : 0;
    private static long ParseLong(string s) => long.TryParse(new string(s.Trim().TakeWhile(c => char.IsDigit(c) || c == '-').ToArray()), out var v) ? v : 0;

    public void Dispose()
    {
        // Nulling both fields makes Connected false, and any later command then throws
        // InvalidOperationException.
        _cmdStream?.Dispose();
        _cmd?.Dispose();
        _cmdStream = null;
        _cmd = null;
    }
}
