using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GardaVio.Core;

public sealed class HttpTransport
{
    private readonly HttpClient _http;
    /// <summary>
    /// Filled lazily by DeviceId and shared by all instances; once set, even to "unknown", the
    /// registry is not read again.
    /// </summary>
    private static string _deviceId;     // per-device id sent in pc_download POSTs
    /// <summary>
    /// Caps the body of each PUT in UploadAsync; a 600 MB file goes as three requests of 256, 256
    /// and 88 MB.
    /// </summary>
    private const long ChunkBytes = 256L * 1024 * 1024; // 256MB per PUT request

    public HttpTransport(HttpClient http = null)
    {
        // With an infinite timeout, long transfers aren't cut off by HttpClient's default
        // 100-second limit, so only the cancellation tokens stop a request.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    // Each POST's url-encoded form is local, so the content is disposed after
    // the response.
    private async Task<string> PostRawAsync(string webHost,
        Dictionary<string, string> form,
        string endpoint, CancellationToken ct)
    {
        var url = $"https://{webHost}/action/{endpoint}";
        using var content = new FormUrlEncodedContent(form);
        using var resp = await _http.PostAsync(url, content, ct);
        // A non-2xx status throws here, before the body is read, so callers never parse an error
        // page as JSON.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// Defaults to pc_download.do; ReportCompleteAsync reuses it for pc_complete.do, so both
    /// replies are read into the same PcDownloadResult shape.
    /// </summary>
    private async Task<PcDownloadResult> PostAsync(string webHost,
        Dictionary<string, string> form,
        CancellationToken ct, string endpoint = "pc_download.do") =>
        Parse(await PostRawAsync(webHost, form, endpoint, ct));

    public Task<PcDownloadResult> RequestDrmModeAsync(string webHost, string user,
        string userPass, CancellationToken ct) =>
        PostAsync(webHost,
            new Dictionary<string, string>
            {
                ["u"] = user, ["c"] = userPass, ["mode"] = "1",
            }, ct);

    /// <summary>
    /// Sends the manifest entry's identifiers and its size as a decimal string; a null filtering
    /// key is sent as an empty value and "did" comes from the cached DeviceId.
    /// </summary>
    public Task<PcDownloadResult> RequestTokenAsync(string webHost, ManifestFile file,
        string user, string userPass, string filteringKey, int downCheckCode,
        CancellationToken ct) =>
        PostAsync(webHost,
            new Dictionary<string, string>
            {
                ["u"] = user, ["c"] = userPass,
                ["pi"] = file.ClubId, ["mi"] = file.Mi, ["idx"] = file.Idx,
                ["cIndex"] = file.CIndex, ["size"] = file.Size.ToString(),
                ["fk"] = filteringKey ?? "",
                ["dc"] = downCheckCode.ToString(),
                ["did"] = DeviceId(),
            }, ct);

    // Stable per-machine device id (MachineGuid), "unknown" if unavailable.
    public static string DeviceId()
    {
        // Cache hit: after the first call, no registry access happens.
        if (_deviceId != null) return _deviceId;
        try
        {
            // The 64-bit registry view is requested explicitly so the value read does not depend
            // on whether the process itself is 32- or 64-bit.
            using var root = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            _deviceId = (key?.GetValue("MachineGuid") as string)?.Trim();
            // A missing key, a non-string value or a blank one all become "unknown", and that
            // fallback is cached like a real id.
            if (string.IsNullOrEmpty(_deviceId)) _deviceId = "unknown";
        }
        catch { _deviceId = "unknown"; }
        return _deviceId;
    }

    // Reports a finished download (logid from the pc_download response) via
    // pc_complete.do, together with the measured speed.
    public async Task ReportCompleteAsync(string webHost, string user, string userPass,
        long logId, double speedKBps, CancellationToken ct)
    {
        // A log id of zero or below means the download reply carried no log entry, so no request
        // is sent.
        if (logId <= 0) return;
        // Speed is formatted with the invariant culture and two decimals, so 1234.5 is sent as
        // "1234.50" even on a system that uses a decimal comma.
        var r = await PostAsync(webHost, new Dictionary<string, string>
        {
            ["u"] = user, ["c"] = userPass,
            ["logid"] = logId.ToString(),
            ["speed"] = speedKBps.ToString("0.00", CultureInfo.InvariantCulture),
        }, ct, endpoint: "pc_complete.do");
        // A non-zero reply id is only logged; the caller is not told the report was refused.
        if (r.Id != 0) Log.Info($"pc_complete non-zero id={r.Id} msg={r.Msg}");
    }

    public async Task DownloadAsync(string url, string localPath, long size,
        long resume, IProgress<long> progress, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // An open-ended range asks for bytes from the resume offset to the end, e.g.
        // "bytes=1000-".
        if (resume > 0)
            req.Headers.Range = new RangeHeaderValue(resume, null);

        // Headers-only completion lets the body be streamed to disk instead of buffered in memory.
        using var resp = await _http.SendAsync(
            req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Resuming is honoured only if the server actually returned 206; a 200 means the full body
        // is coming, so writing restarts at zero. Example: resume 1000 with 206 gives startAt
        // 1000, with 200 gives 0.
        long startAt = resume > 0 && resp.StatusCode == HttpStatusCode.PartialContent ? resume : 0;
        resp.EnsureSuccessStatusCode();

        // Append keeps the existing partial bytes when resuming; Create truncates the file so a
        // full-body reply never lands after stale data.
        await using var fs = new FileStream(
            localPath, startAt > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, bufferSize: 1 << 20);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);

        var buf = new byte[1 << 20];
        long done = startAt;
        int n;
        while ((n = await src.ReadAsync(buf.AsMemory(0, buf.Length), ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            done += n;
            // Progress is cumulative bytes in the local file, so a resumed download starts
            // reporting from startAt, not from zero.
            progress?.Report(done);
        }
    }

    // ---- Upload (pc_upload_intent / request token / finalize) ----

    // Step 1: request an upload token (pc_upload.do) for the destination.
    public async Task<UploadToken> RequestUploadTokenAsync(string webHost, string user,
        string userPass, string pi, string mi, string idx, string fsid,
        string filename, long filesize, CancellationToken ct)
    {
        // The reply's id, message and URLs are returned as they are; this method does not check
        // the id, so callers must.
        var json = await PostRawAsync(webHost,
            new Dictionary<string, string>
            {
                ["u"] = user, ["c"] = userPass,
                ["pi"] = pi, ["mi"] = mi, ["idx"] = idx, ["fsid"] = fsid,
                ["filename"] = filename, ["filesize"] = filesize.ToString(),
            }, "pc_upload.do", ct);
        using var doc = JsonDocument.Parse(json);
        var e = doc.RootElement;
        return new UploadToken
        {
            Id = GetInt(e, "id"),
            Url = GetStr(e, "url"), UpsizeUrl = GetStr(e, "upsizeUrl"),
            Realpath = GetStr(e, "realpath"), Fsid = GetInt(e, "fsid"),
            ServerName = GetStr(e, "servername"), Msg = GetStr(e, "msg"),
            ThumbsN = GetInt(e, "thumbs_n"),
        };
    }

    // GET /action/pc_upload_intent.do?u=&c=&pi=&mi=&idx=
    // Returns the files of the in-flight upload (empty if none / on any error).
    public async Task<List<IntentFile>> FetchUploadIntentAsync(
        string webHost, string user, string userPass, string pi, string mi,
        string idx, CancellationToken ct = default)
    {
        var files = new List<IntentFile>();
        // Every failure other than cancellation (HTTP error, bad JSON, network fault) yields the
        // empty list; cancellation still propagates.
        try
        {
            using var resp = await _http.GetAsync(IntentUrl(webHost, user, userPass, pi, mi, idx), ct);
            if (!resp.IsSuccessStatusCode) return files;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var r = doc.RootElement;
            // A non-zero id is the server's way of saying there is no in-flight upload.
            if (GetInt(r, "id") != 0) return files;     // no in-flight upload
            // Array entries may be objects with name, size and path, or bare strings, which get
            // size 0 and an empty path; entries with empty names are skipped.
            if (r.TryGetProperty("files", out var fa) && fa.ValueKind == JsonValueKind.Array)
            {
                foreach (var fe in fa.EnumerateArray())
                {
                    if (fe.ValueKind == JsonValueKind.Object)
                    {
                        var nm = GetStr(fe, "name");
                        if (!string.IsNullOrEmpty(nm)) files.Add(new IntentFile(nm, GetLong(fe, "size"), GetStr(fe, "path")));
                    }
                    else if (fe.ValueKind == JsonValueKind.String)
                    {
                        var name = fe.GetString();
                        if (!string.IsNullOrEmpty(name)) files.Add(new IntentFile(name, 0, ""));
                    }
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { /* unknown - treated as no intent */ }
        return files;
    }

    // Consumes (DELETEs) the upload intent. Best-effort.
    public async Task ConsumeUploadIntentAsync(string webHost, string user, string userPass,
        string pi, string mi, string idx, CancellationToken ct = default)
    {
        // The DELETE response status is not inspected; only cancellation escapes this method.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete,
                IntentUrl(webHost, user, userPass, pi, mi, idx));
            using var resp = await _http.SendAsync(req, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }

    /// <summary>
    /// Every query value is escaped, so user names or hashes containing '&amp;' or '=' can't break
    /// the query; a trailing slash on the host is trimmed.
    /// </summary>
    private static string IntentUrl(string webHost, string user, string userPass,
        string pi, string mi, string idx) =>
        $"https://{webHost.TrimEnd('/')}/action/pc_upload_intent.do?u={Uri.EscapeDataString(user)}&c={Uri.EscapeDataString(userPass)}&pi={Uri.EscapeDataString(pi)}&mi={Uri.EscapeDataString(mi)}&idx={Uri.EscapeDataString(idx)}";

    // Step 3: finalizing POST after the blob transfer (url-encoded like the
    // rest of this API).
    public async Task<FinalizeResult> FinalizeUploadAsync(string webHost, string user, string userPass,
        string pi, string mi, string idx, string fsid, string filename,
        string md5, string hash1m, long filesize,
        string filteringKey, UploadCpInfo cp, CancellationToken ct)
    {
        // The same destination identifiers as the token request, plus the content hashes the
        // server uses to check the transferred file.
        var form = new Dictionary<string, string>
        {
            ["u"] = user, ["c"] = userPass,
            ["pi"] = pi, ["mi"] = mi, ["idx"] = idx, ["fsid"] = fsid,
            ["filename"] = filename, ["md5"] = md5, ["hash_1m"] = hash1m,
            ["filesize"] = filesize.ToString(),
            ["fk"] = filteringKey ?? "",
        };
        // CP/membership settings (mk_* fields).
        if (cp != null)
        {
            // The mk_* fields are added only when CP settings are supplied; otherwise the form
            // omits them entirely.
            form["mk_status"] = cp.Status.ToString();
            form["mk_price"] = cp.Price.ToString();
            form["mk_cid"] = cp.CpId;
            form["mk_title"] = cp.Subject;
            form["mk_gubun"] = cp.Gubun.ToString();
            form["mk_jibun"] = cp.CpGubun;
        }
        // Missing reply fields come back as 0 or "", so an absent afindex reads as 0 rather than
        // failing.
        var json = await PostRawAsync(webHost, form, "pc_upload_finalize.do", ct);
        using var doc = JsonDocument.Parse(json);
        var e = doc.RootElement;
        return new FinalizeResult
        {
            Id = GetInt(e, "id"),
            Afindex = GetLong(e, "afindex"), Cindex = GetLong(e, "cindex"),
            Realpath = GetStr(e, "realpath"), Msg = GetStr(e, "msg"),
            ThumbsN = GetInt(e, "thumbs_n"),
        };
    }

    // Thumbnail registration: a separate multipart POST with the extracted
    // frames (JPEG) plus the meta json. Returns the response id.
    public async Task<int> PostThumbsAsync(string webHost, string user, string userPass,
        string pi, string mi, string idx, long af,
        IReadOnlyList<MediaConvert.FrameShot> frames,
        string metaJson, CancellationToken ct = default)
    {
        // Unlike the form POSTs, this sends multipart data so the JPEG frames can travel as file
        // parts next to the text fields.
        var url = $"https://{webHost}/action/pc_thumbs.do";
        using var content = new MultipartFormDataContent();
        // Each text field becomes its own string part named after the form key.
        void add(string name, string val) => content.Add(new StringContent(val), name);
        add("u", user); add("c", userPass); add("pi", pi); add("mi", mi);
        // "n" gives the frame count, so the server can expect parts f0 through f(n-1).
        add("idx", idx); add("af", af.ToString()); add("n", frames.Count.ToString());
        add("meta", metaJson);
        for (int i = 0; i < frames.Count; i++)
        {
            // Each frame file is opened here; disposing the multipart content disposes these
            // stream parts and closes the files.
            var sc = new StreamContent(File.OpenRead(frames[i].Path));
            sc.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(sc, "f" + i, "f" + i + ".jpg");
        }
        using var resp = await _http.PostAsync(url, content, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        // A missing or non-numeric id in the reply comes back as 0.
        return GetInt(doc.RootElement, "id");
    }

    // Chunked resumable PUT: the source file is streamed in 256MB requests.
    // upsizeUrl returns the bytes the server already holds, so an interrupted
    // upload continues where it left off.
    public async Task UploadAsync(string putUrl, string upsizeUrl, string sourcePath,
        IProgress<long> progress, CancellationToken ct)
    {
        // "have" is reused: first it holds the size the server already holds, later the length of
        // the current chunk.
        long have = 0;
        long total = new FileInfo(sourcePath).Length;
        long offset = 0;
        // If the size query fails or returns a non-numeric body, offset stays 0 and the whole file
        // is sent again.
        if (!string.IsNullOrEmpty(upsizeUrl))
        {
            try
            {
                using var sresp = await _http.GetAsync(upsizeUrl, ct);
                if (sresp.IsSuccessStatusCode &&
                    long.TryParse((await sresp.Content.ReadAsStringAsync(ct)).Trim(), out have))
                    offset = have;
            }
            catch { offset = 0; /* unknown -> start from the beginning */ }
        }
        // Example: the server claims 5000 bytes for a 4000-byte file, so upload restarts from 0.
        if (offset < 0 || offset > total) offset = 0;     // implausible offset -> start over
        progress?.Report(offset);
        // An empty file or one the server already fully holds needs no PUT; progress has already
        // been reported.
        if (total == 0 || offset == total) return;

        // Sharing read, write and delete lets other processes keep using the source file while it
        // is being sent.
        await using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
        while (offset < total)
        {
            ct.ThrowIfCancellationRequested();
            // Example: total 600 MB at offset 512 MB gives an 88 MB final chunk.
            have = Math.Min(ChunkBytes, total - offset);
            // The position is reset every round because the server's reported offset may differ
            // from where the previous chunk stopped reading.
            fs.Seek(offset, SeekOrigin.Begin);
            using var req = new HttpRequestMessage(HttpMethod.Put, putUrl);
            req.Content = new ProgressStreamContent(fs, offset, have, progress, ct);
            // The header tells the server where in the file this body begins, so chunks can be
            // placed after a resume.
            req.Headers.TryAddWithoutValidation("X-Upload-Offset", offset.ToString());
            using var sresp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            sresp.EnsureSuccessStatusCode();
            var body = (await sresp.Content.ReadAsStringAsync(ct)).Trim();
            // The reply body is taken as the server's new offset; a non-numeric body assumes the
            // whole chunk was accepted, e.g. offset 0 plus 268435456.
            long newOffset = long.TryParse(body, out var no) ? no : offset + have;
            // An offset that does not move forward would loop forever, so the upload is aborted
            // instead.
            if (newOffset <= offset)
                throw new InvalidOperationException(
                    $"업로드가 진행되지 않았습니다 (offset {offset}, 서버 {newOffset}).");
            offset = newOffset;
            progress?.Report(offset);
        }
    }

    /// <summary>
    /// magicPds is a comma list: "3, x,,7" gives [3, 7], since empty entries are dropped and
    /// unparsable or negative ones are filtered out.
    /// </summary>
    private static PcDownloadResult Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new PcDownloadResult
        {
            Id = GetInt(root, "id"),
            Url = GetStr(root, "url"),
            Msg = GetStr(root, "msg"),
            UpMode = GetInt(root, "upMode"),
            DnMode = GetInt(root, "dnMode"),
            LogId = GetLong(root, "logid"),
            DealCode = GetStr(root, "dealCode"),
            SellPrice = GetInt(root, "sellPrice"),
            MagicPds = GetStr(root, "magicPds").Split(',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, out var v) ? v : -1)
                .Where(v => v >= 0).ToArray(),
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string, so 12 and "12" both give 12; missing, fractional,
    /// out-of-range or other kinds give 0.
    /// </summary>
    private static int GetInt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? int.TryParse(v.GetString(), out var i) ? i : 0
                                                  : v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0)
            : 0;

    /// <summary>
    /// Same rules as GetInt with a 64-bit range, for ids such as logid and afindex.
    /// </summary>
    private static long GetLong(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
            ? (v.ValueKind == JsonValueKind.String ? long.TryParse(v.GetString(), out var i) ? i : 0L
                                                  : v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0L)
            : 0L;

    /// <summary>
    /// Only JSON strings count; a numeric field read through this returns "".
    /// </summary>
    private static string GetStr(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>Streams a PUT body from a (possibly shared) file from
    /// baseOffset..baseOffset+len, reporting progress — nothing is copied to a
    /// temp file.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        /// <summary>
        /// The caller's stream, already positioned at the chunk start; this class never disposes
        /// it, so the same FileStream serves every chunk.
        /// </summary>
        private readonly Stream _src;
        private readonly long _baseOffset;
        private readonly long _len;
        private readonly IProgress<long> _progress;
        private readonly CancellationToken _ct;

        public ProgressStreamContent(Stream src, long baseOffset, long len,
            IProgress<long> p, CancellationToken ct)
        {
            _src = src; _baseOffset = baseOffset; _len = len; _progress = p; _ct = ct;
            // An exact Content-Length makes the request a fixed-length body rather than chunked
            // transfer encoding.
            Headers.ContentLength = len;        // exact sizes -> reliable progress
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            var buf = new byte[1 << 20];
            long remaining = _len;
            // Starting at the base offset makes progress absolute file positions, matching the
            // values UploadAsync reports between chunks.
            long sent = _baseOffset;
            while (remaining > 0)
            {
                // Each read is capped at what is left of the chunk, so it never consumes bytes
                // belonging to the next chunk; the cast is safe since the cap is at most 1 MB.
                int n = await _src.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, remaining)), _ct);
                if (n <= 0) break;
                await stream.WriteAsync(buf.AsMemory(0, n), _ct);
                remaining -= n;
                sent += n;
                _progress?.Report(sent);
            }
        }

        /// <summary>
        /// Reports the chunk length so HttpClient knows the body size without buffering it.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = _len; return true; }
    }
}
