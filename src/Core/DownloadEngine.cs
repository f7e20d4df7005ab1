using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace GardaVio.Core;

/// <summary>
/// 파일 하나 받기: DRM 검사 → 토큰 → HTTP 또는 파일 서버(FreepopClient)로 받기(이어받기) →
/// 받은 파일 검사 → 구매·완료 처리 → 완료 보고.
/// </summary>
public sealed class DownloadEngine
{
    private readonly string _targetDir;
    private readonly BtfsService? _btfs;
    private readonly HttpTransport _http = new(null);
    private PcDownloadResult? _drmMode;

    public DownloadEngine(string targetDir, BtfsService? btfs)
    {
        _targetDir = targetDir;
        _btfs = btfs;
    }

    /// <summary>파일을 받아 저장한 경로를 돌려준다. 이미 있는 더 짧은 파일은 그 길이부터 이어받는다.</summary>
    public async Task<string> DownloadAsync(ManifestFile file, string user, string userPass, string fpVersion,
                                           string host, IProgress<long> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_targetDir);
        var path = Path.Combine(_targetDir, file.Name);
        var existing = new FileInfo(path);
        long resume = existing.Exists && existing.Length < file.Size ? existing.Length : 0;

        await EnsureDrmModeAsync(host, user, userPass, ct);
        int idx = int.TryParse(file.Idx, out var i) ? i : 0;
        var (check, code) = DownloadGate(file, user, idx, path);
        using var _ = check;
        bool bought = false;
        try
        {
            var tok = await _http.RequestTokenAsync(host, file, user, userPass, check?.FilteringKey ?? "", code, ct);
            if (tok.Id != 0)
                throw new InvalidOperationException(string.IsNullOrEmpty(tok.Msg) ? $"다운로드가 거부되었습니다(코드 {tok.Id})" : tok.Msg);

            var sw = Stopwatch.StartNew();
            if (!string.IsNullOrEmpty(tok.Url))
                await _http.DownloadAsync(tok.Url, path, file.Size, resume, progress, ct);
            else
                await FileServerDownloadAsync(file, user, userPass, fpVersion, path, resume, progress, ct);
            sw.Stop();

            if (check != null)
            {
                using (var post = _btfs!.CheckFile(path, user, idx, file.Title))
                {
                    var blocked = post.DownloadBlocked(file.Name);
                    if (blocked != null)
                    {
                        try { File.Delete(path); } catch { }
                        blocked.LocalPath = path;
                        throw blocked;
                    }
                }
                if (check.Code == Btfs.CHARGE)
                {
                    var rc = check.BuyComplete(tok.DealCode);
                    if (rc != 0) Log.Error($"btfs BuyComplete rc={rc}: {file.Name}");
                }
                bought = true;
                check.DownComplete();
            }

            long got = new FileInfo(path).Length - resume;
            double kbps = got / 1024.0 / Math.Max(sw.Elapsed.TotalSeconds, 0.001);
            await _http.ReportCompleteAsync(host, user, userPass, tok.LogId, kbps, ct);
            file.DrmCode = check?.Code;
            Log.Info($"download done: {file.Name} {got}B {kbps:0.0}KB/s drm={check?.Code}");
            return path;
        }
        catch when (check != null && !bought && check.Code == Btfs.CHARGE)
        {
            check.BuyCancel();
            throw;
        }
    }

    /// <summary>받기 전에 한 번 — 받기 모드와 특수 PD 목록을 받는다.</summary>
    private async Task EnsureDrmModeAsync(string host, string user, string userPass, CancellationToken ct)
    {
        if (_drmMode != null) return;
        var rec = await _http.RequestDrmModeAsync(host, user, userPass, ct);
        if (rec.Id != 0) throw new InvalidOperationException(string.IsNullOrEmpty(rec.Msg) ? "다운로드 권한 확인에 실패했습니다." : rec.Msg);
        _drmMode = rec;
        Log.Info($"download drm mode: DN={rec.DnMode} magicPds=[{string.Join(",", rec.MagicPds)}]");
    }

    /// <summary>받기 DRM 검사 → (남겨 둘 검사 결과, 토큰에 보낼 코드). 검사 꺼짐·특수 PD·ALL-PASS·미적용(-2000)은
    /// 결과 없이 통과시키고, 검사 오류나 차단이면 예외를 던진다.</summary>
    private (BtfsDecision? check, int code) DownloadGate(ManifestFile file, string user, int idx, string path)
    {
        if (_btfs is not { Enabled: true }) return (null, 0);
        if (!_btfs.Available) throw new InvalidOperationException("DRM 모듈 초기화 실패: " + _btfs.InitError);
        if (Btfs.IsSpecialPds(file.Mi, _drmMode!.MagicPds) || file.PassLevel == "1")
        {
            Log.Info($"download btfs skip (mi={file.Mi} pass={file.PassLevel}): {file.Name}");
            return (null, 0);
        }
        var r = _btfs.Check(file.Md5Sum, file.Hash1m, user, file.Name, file.Size, idx, file.Title);
        Log.Info($"btfs DownCheck code={r.Code} dnMode={_drmMode.DnMode} file={file.Name}");
        if (r.Code != -2000 && !r.IsError && r.DownloadBlocked(file.Name) == null) return (r, r.Code);
        using (r)
        {
            if (r.Code == -2000) return (null, r.Code);
            if (r.IsError) throw new InvalidOperationException($"다운로드 DRM 확인 실패(코드 {r.Code}): {file.Name}");
            var blocked = r.DownloadBlocked(file.Name)!;
            blocked.LocalPath = path;
            throw blocked;
        }
    }

    private static async Task FileServerDownloadAsync(ManifestFile file, string user, string userPass, string fpVersion,
        string path, long resume, IProgress<long> progress, CancellationToken ct)
    {
        using var fp = new FreepopClient();
        try
        {
            await fp.ConnectAsync(file.FileServerIp, FreepopClient.DefaultPort, ct);
            if (!await fp.ValidateClientAsync(fpVersion, ct))
                throw new InvalidOperationException("파일 서버가 프로그램 버전을 거부했습니다.");
            if (!await fp.LoginAsync(user, userPass, ct: ct))
                throw new InvalidOperationException("파일 서버 로그인에 실패했습니다.");
            if (!await fp.DownloadFileAsync(file.Verb, file.DownloadArgs, path, file.Size, resume, progress, ct))
                throw new InvalidOperationException("파일 서버가 전송을 거부했습니다: " + file.Name);
        }
        finally { await fp.DisconnectAsync(); }
    }

    /// <summary>상태 줄에 보일 서버 주소의 짧은 꼴(끝자리).</summary>
    public static string IpHint(string ip) =>
        string.IsNullOrEmpty(ip) ? "HTTP" : "S" + ip[(ip.LastIndexOf('.') + 1)..];

    /// <summary>HTTP·소켓 오류를 사용자에게 보일 이유로 바꾼다.</summary>
    public static string TransferReason(Exception ex)
    {
        var se = ex as SocketException ?? ex.InnerException as SocketException;
        return se?.SocketErrorCode switch
        {
            SocketError.TimedOut => "서버 응답이 없습니다(시간 초과). 잠시 후 다시 시도하세요.",
            SocketError.ConnectionRefused => "서버에 연결할 수 없습니다(연결 거부).",
            SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => "서버 주소를 찾을 수 없습니다. 네트워크를 확인하세요.",
            _ when ex is HttpRequestException { StatusCode: { } status } => $"서버 오류입니다(HTTP {(int)status}).",
            _ => "네트워크 오류: " + ex.Message,
        };
    }
}
