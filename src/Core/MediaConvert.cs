using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace GardaVio.Core;

/// <summary>
/// ffmpeg·ffprobe로 mkv를 mp4로 옮겨 담고(스트림 복사), 동영상 정보와 썸네일 장면을 뽑는다.
/// 도구는 프로그램 폴더, 다음으로 PATH에서 찾고, 없으면 한 주소에서 프로그램 폴더로 내려받는다.
/// </summary>
public static class MediaConvert
{
    /// <summary>변환 도구 묶음(zip: ffmpeg, ffprobe)을 내려받는 주소.</summary>
    private const string ToolsUrl = "https://www.alvovia.co.kr/pc/ffmpeg.zip";
    private static readonly string Exe = OperatingSystem.IsWindows() ? ".exe" : "";
    private static readonly string[] SubtitleExt = { ".srt", ".smi", ".ass", ".ssa", ".sub", ".vtt" };
    private static readonly string[] Mp4Codecs = { "h264", "hevc", "mpeg4", "av1", "aac", "mp3", "ac3", "eac3", "opus", "flac", "alac" };

    public sealed record FrameShot(string Path, double TimeSec);
    public sealed record MediaInfo(double Duration, int Width, int Height, string VCodec, string ACodec);

    public static bool Available => Find("ffmpeg") != null && Find("ffprobe") != null;

    private static string? Find(string tool)
    {
        var local = Path.Combine(AppContext.BaseDirectory, tool + Exe);
        if (File.Exists(local)) return local;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir, tool + Exe);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>도구가 있으면 바로 true. 없으면 내려받아(진행률 0..1) 프로그램 폴더에 푼다.</summary>
    public static async Task<bool> EnsureAsync(IProgress<double>? progress, CancellationToken ct)
    {
        if (Available) return true;
        var zip = Path.Combine(Path.GetTempPath(), "gardavio-ffmpeg-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            using var http = new HttpClient();
            using var resp = await http.GetAsync(ToolsUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0;
            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(zip))
            {
                var buf = new byte[1 << 16];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            using (var archive = ZipFile.OpenRead(zip))
                foreach (var e in archive.Entries.Where(e => e.Name is "ffmpeg.exe" or "ffprobe.exe" or "ffmpeg" or "ffprobe"))
                    e.ExtractToFile(Path.Combine(AppContext.BaseDirectory, e.Name), overwrite: true);
            progress?.Report(1);
            return Available;
        }
        finally { try { File.Delete(zip); } catch { } }
    }

    /// <summary>동영상 옆에 있는, 같은 기본 이름의 자막 파일(movie.srt, movie.ko.smi …).</summary>
    public static IEnumerable<string> FindSubtitles(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Array.Empty<string>();
        var stem = Path.GetFileNameWithoutExtension(path);
        return Directory.EnumerateFiles(dir).Where(f =>
        {
            if (!SubtitleExt.Contains(Path.GetExtension(f).ToLowerInvariant())) return false;
            var s = Path.GetFileNameWithoutExtension(f);
            return s.Equals(stem, StringComparison.OrdinalIgnoreCase)
                || (s.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase) && !s[(stem.Length + 1)..].Contains('.'));
        }).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>mkv이고 영상·음성 스트림이 모두 그대로 mp4에 들어갈 수 있으면 true.</summary>
    public static bool ShouldRemux(string path)
    {
        if (!path.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) || !Available) return false;
        var streams = Probe(path).RootElement.GetProperty("streams").EnumerateArray()
            .Where(s => Str(s, "codec_type") is "video" or "audio").Select(s => Str(s, "codec_name")).ToList();
        return streams.Count > 0 && streams.All(Mp4Codecs.Contains);
    }

    /// <summary>영상·음성 스트림을 복사해 임시 mp4를 만들고 그 경로를 돌려준다. 실패하면 예외.</summary>
    public static async Task<string> RemuxToMp4Async(string path, CancellationToken ct)
    {
        var temp = Path.Combine(Path.GetTempPath(), "gardavio-" + Guid.NewGuid().ToString("N") + ".mp4");
        var (code, err) = await RunAsync("ffmpeg", false, ct, "-y", "-v", "error", "-i", path,
            "-map", "0:v", "-map", "0:a?", "-c", "copy", "-movflags", "+faststart", temp);
        if (code == 0 && File.Exists(temp)) return temp;
        try { File.Delete(temp); } catch { }
        throw new InvalidOperationException($"ffmpeg remux failed ({code}): {err.Trim()}");
    }

    /// <summary>ffprobe로 길이·크기·코덱을 읽는다.</summary>
    public static MediaInfo Inspect(string path)
    {
        using var doc = Probe(path);
        var streams = doc.RootElement.GetProperty("streams").EnumerateArray().ToList();
        var v = streams.FirstOrDefault(s => Str(s, "codec_type") == "video");
        var a = streams.FirstOrDefault(s => Str(s, "codec_type") == "audio");
        double.TryParse(doc.RootElement.TryGetProperty("format", out var f) ? Str(f, "duration") : "",
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var duration);
        return new MediaInfo(duration,
            v.ValueKind == JsonValueKind.Object && v.TryGetProperty("width", out var w) ? w.GetInt32() : 0,
            v.ValueKind == JsonValueKind.Object && v.TryGetProperty("height", out var h) ? h.GetInt32() : 0,
            v.ValueKind == JsonValueKind.Object ? Str(v, "codec_name") : "",
            a.ValueKind == JsonValueKind.Object ? Str(a, "codec_name") : "");
    }

    /// <summary>길이에 고르게 퍼진 n장의 JPEG 장면을 임시 파일로 뽑는다(뽑지 못한 장면은 빠진다).</summary>
    public static async Task<List<FrameShot>> ExtractFramesAsync(string path, int n, MediaInfo info, CancellationToken ct)
    {
        var shots = new List<FrameShot>();
        for (int i = 0; i < n; i++)
        {
            double t = Math.Round(info.Duration * (i + 1) / (n + 1), 3);
            var jpg = Path.Combine(Path.GetTempPath(), "gardavio-" + Guid.NewGuid().ToString("N") + ".jpg");
            var (code, _) = await RunAsync("ffmpeg", false, ct, "-y", "-v", "error", "-ss", t.ToString(CultureInfo.InvariantCulture),
                "-i", path, "-frames:v", "1", "-q:v", "3", jpg);
            if (code == 0 && File.Exists(jpg)) shots.Add(new FrameShot(jpg, t));
            else try { File.Delete(jpg); } catch { }
        }
        return shots;
    }

    private static JsonDocument Probe(string path)
    {
        var (code, output) = RunAsync("ffprobe", true, CancellationToken.None, "-v", "error", "-print_format", "json",
            "-show_entries", "format=duration:stream=codec_type,codec_name,width,height", path).GetAwaiter().GetResult();
        if (code != 0) throw new InvalidOperationException($"ffprobe failed ({code}): {path}");
        return JsonDocument.Parse(output);
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>도구를 실행해 (종료 코드, 표준 출력 또는 표준 오류)를 돌려준다.</summary>
    private static async Task<(int code, string text)> RunAsync(string tool, bool stdout, CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo(Find(tool) ?? tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var outTask = p.StandardOutput.ReadToEndAsync(ct);
        var errTask = p.StandardError.ReadToEndAsync(ct);
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        return (p.ExitCode, stdout ? await outTask : await errTask);
    }
}
