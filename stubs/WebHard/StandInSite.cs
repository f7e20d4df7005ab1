// Stands in for the web-hard site (HTTPS actions, downloads, uploads) for tests and local runs.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WebHard;

public sealed class StandInSite : IAsyncDisposable
{
    private const long MiB = 1024 * 1024;
    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".avi", ".wmv", ".mov", ".ts", ".webm", ".mpg", ".mpeg", ".flv"];
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    public sealed record ServedFile(string Name, string DafIndex = "", bool ViaFileServer = false);

    public sealed record Registration(string Pi, string Mi, string Idx, string FileName, string Md5, string Hash1m,
        long Size, string StoredPath, Dictionary<string, string> Form);

    public sealed record ThumbPost(long Af, string Meta, IReadOnlyList<string> FramePaths);

    private sealed class Account(string cred)
    {
        public string Cred = cred;
        public long Packet, FreePacket;
        public string FlatEnd = "";
    }

    private sealed record DownloadJob(string User, List<(long CIndex, ServedFile File)> Files);
    private sealed record UploadJob(string User, string Pi, string Mi, string Idx, string Title, string PassLevel);
    private sealed record Token(string User, string Path);

    private sealed class SignalFreeLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private readonly object gate = new();
    private readonly string folder;
    private readonly string siteDir;
    private readonly Dictionary<string, Account> accounts = [];
    private readonly Dictionary<string, DownloadJob> downloadJobs = [];
    private readonly Dictionary<string, UploadJob> uploadJobs = [];
    private readonly Dictionary<string, (string Name, long Size, string Path)[]> intents = [];
    private readonly Dictionary<long, Token> tokens = [];
    private readonly HashSet<string> uploadKeys = [];
    private readonly Dictionary<string, List<Dictionary<string, string>>> posts = [];
    private readonly List<Registration> registrations = [];
    private readonly List<ThumbPost> thumbs = [];
    private readonly List<long> putOffsets = [];
    private long cIndexSeq, logIdSeq, afIndexSeq, ticketSeq;
    private WebApplication? app;
    private FileServer? fileServer;

    public StandInSite(string folder)
    {
        this.folder = Path.GetFullPath(folder);
        siteDir = Path.Combine(this.folder, ".site");
    }

    public string Host { get; private set; } = "";
    public int[] MagicPds { get; set; } = [];
    public int ThumbsN { get; set; } = 3;

    public IReadOnlyList<Registration> Registrations { get { lock (gate) return registrations.ToList(); } }
    public IReadOnlyList<ThumbPost> Thumbs { get { lock (gate) return thumbs.ToList(); } }
    public IReadOnlyList<long> PutOffsets { get { lock (gate) return putOffsets.ToList(); } }

    public void AddUser(string user, string cred)
    {
        lock (gate) accounts[user] = new Account(cred);
    }

    public void SetBalance(string user, long packet, long freePacket = 0, string flatEnd = "")
    {
        lock (gate)
        {
            var account = accounts[user];
            account.Packet = packet;
            account.FreePacket = freePacket;
            account.FlatEnd = flatEnd;
        }
    }

    public void AddDownloadJob(string jobId, string user, params ServedFile[] files)
    {
        lock (gate) downloadJobs[jobId] = new DownloadJob(user, files.Select(f => (++cIndexSeq, f)).ToList());
    }

    public void AddUploadJob(string jobId, string user, string pi, string mi, string idx, string title, string passLevel = "0")
    {
        lock (gate) uploadJobs[jobId] = new UploadJob(user, pi, mi, idx, title, passLevel);
    }

    public void Reserve(string pi, string mi, string idx, params (string Name, long Size, string Path)[] files)
    {
        lock (gate) intents[PostKey(pi, mi, idx)] = files;
    }

    public bool HasIntent(string pi, string mi, string idx)
    {
        lock (gate) return intents.ContainsKey(PostKey(pi, mi, idx));
    }

    public long Packets(string user)
    {
        lock (gate) return accounts.TryGetValue(user, out var a) ? a.Packet + a.FreePacket : 0;
    }

    public IReadOnlyList<Dictionary<string, string>> Posts(string endpoint)
    {
        lock (gate) return posts.TryGetValue(endpoint, out var list) ? list.Select(d => new Dictionary<string, string>(d)).ToList() : [];
    }

    public async Task StartAsync(int port = 0)
    {
        var dir = AppContext.BaseDirectory;
        using var pem = X509Certificate2.CreateFromPemFile(Path.Combine(dir, "localhost.crt"), Path.Combine(dir, "localhost.key"));
        var cert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
        fileServer = new FileServer(this);
        fileServer.Start();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<IHostLifetime, SignalFreeLifetime>();
        builder.WebHost.ConfigureKestrel(o =>
        {
            o.Limits.MaxRequestBodySize = null;
            o.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert));
        });
        app = builder.Build();
        app.MapMethods("/action/{name}", ["GET", "POST", "DELETE"], ActionAsync);
        app.MapGet("/dl/{logId:long}", Download);
        app.MapPut("/up/{key}", PutAsync);
        app.MapGet("/upsize/{key}", (string key) => Results.Text(Held(PartialPath(key)).ToString()));
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Host = "localhost:" + new Uri(address).Port;
    }

    public async ValueTask DisposeAsync()
    {
        if (app != null)
        {
            await app.StopAsync();
            await app.DisposeAsync();
            app = null;
        }
        if (fileServer != null)
        {
            await fileServer.DisposeAsync();
            fileServer = null;
        }
    }

    internal bool Login(string user, string cred)
    {
        lock (gate) return accounts.TryGetValue(user, out var a) && a.Cred == cred;
    }

    internal string? Locate(string user, string fpInfo)
    {
        lock (gate) return FindServed(user, fpInfo) is { } file ? ServedPath(file.Name) : null;
    }

    private async Task<IResult> ActionAsync(string name, HttpRequest request)
    {
        var form = request.Query.ToDictionary(p => p.Key, p => p.Value.ToString());
        var posted = request.HasFormContentType ? await request.ReadFormAsync() : null;
        if (posted != null)
            foreach (var (key, value) in posted) form[key] = value.ToString();
        lock (gate)
        {
            if (!posts.TryGetValue(name, out var list)) posts[name] = list = [];
            list.Add(new Dictionary<string, string>(form));
        }
        return name switch
        {
            "pc_downlist.do" => DownloadList(form),
            "pc_uplist.do" => UploadList(form),
            "pc_account.do" => AccountInfo(form),
            "pc_download.do" => RequestToken(form),
            "pc_complete.do" => Complete(form),
            "pc_blocked.do" => Json(new { id = 0 }),
            "pc_log.do" => Json(new { ticket = "L" + Interlocked.Increment(ref ticketSeq) }),
            "pc_upload.do" => UploadToken(form),
            "pc_upload_finalize.do" => await FinalizeAsync(form),
            "pc_upload_intent.do" => Intent(request.Method, form),
            "pc_thumbs.do" => await ThumbsAsync(form, posted?.Files),
            _ => Results.NotFound(),
        };
    }

    private IResult DownloadList(Dictionary<string, string> form)
    {
        var jobId = Field(form, "job");
        DownloadJob? job;
        string cred;
        lock (gate)
        {
            job = downloadJobs.GetValueOrDefault(jobId);
            if (job == null || job.User != Field(form, "u")) return Results.Text("expired", statusCode: 404);
            cred = accounts.TryGetValue(job.User, out var a) ? a.Cred : "";
        }
        var list = new XElement("DownloadList",
            new XAttribute("userid", job.User), new XAttribute("userpass", cred), new XAttribute("port", FileServer.Port),
            new XAttribute("fpversion", "1.0"), new XAttribute("serverip", "127.0.0.1"));
        foreach (var (cIndex, file) in job.Files)
        {
            var path = ServedPath(file.Name);
            var (md5, hash1m) = Hashes(path);
            list.Add(new XElement("File",
                new XAttribute("name", file.Name), new XAttribute("type", "FILE"),
                new XAttribute("filesize", new FileInfo(path).Length), new XAttribute("fphash_1m", hash1m),
                new XAttribute("club_id", "club" + jobId), new XAttribute("title", file.Name),
                new XAttribute("fp_file_info", cIndex), new XAttribute("fp_file_uploader", "uploader"),
                new XAttribute("daf_index", file.DafIndex), new XAttribute("af_index", cIndex),
                new XAttribute("c_index", cIndex), new XAttribute("md5sum", md5),
                new XAttribute("mi", "1"), new XAttribute("idx", jobId), new XAttribute("is_mureka", ""),
                new XAttribute("pass_level", "0"), new XAttribute("nosendlog", "0")));
        }
        return Xml(list);
    }

    private IResult UploadList(Dictionary<string, string> form)
    {
        lock (gate)
        {
            var job = uploadJobs.GetValueOrDefault(Field(form, "job"));
            if (job == null || job.User != Field(form, "u")) return Results.Text("expired", statusCode: 404);
            return Xml(new XElement("UploadList",
                new XAttribute("userid", job.User), new XAttribute("userpass", accounts.TryGetValue(job.User, out var a) ? a.Cred : ""),
                new XAttribute("dir", ""), new XAttribute("fpversion", "1.0"), new XAttribute("port", FileServer.Port),
                new XAttribute("server_script", ""), new XAttribute("serverip", "127.0.0.1"),
                new XElement("File",
                    new XAttribute("pi", job.Pi), new XAttribute("mi", job.Mi), new XAttribute("idx", job.Idx),
                    new XAttribute("fsid", "1"), new XAttribute("filename", ""), new XAttribute("title", job.Title),
                    new XAttribute("pass_level", job.PassLevel), new XAttribute("is_mureka", ""), new XAttribute("nosendlog", "0"))));
        }
    }

    private IResult AccountInfo(Dictionary<string, string> form)
    {
        lock (gate)
        {
            if (Authenticated(form) is not { } a) return Json(new { id = 1 });
            return Json(new { id = 0, packet = a.Packet, freepacket = a.FreePacket, flatEnd = a.FlatEnd });
        }
    }

    private IResult RequestToken(Dictionary<string, string> form)
    {
        lock (gate)
        {
            if (Authenticated(form) is not { } account) return Json(new { id = 1, msg = "로그인 정보가 올바르지 않습니다" });
            if (Field(form, "mode") == "1") return Json(new { id = 0, upMode = 1, dnMode = 1, magicPds = string.Join(",", MagicPds) });
            var user = Field(form, "u");
            if (FindServed(user, Field(form, "cIndex")) is not { } file) return Json(new { id = 4, msg = "파일 정보가 없습니다" });
            var path = ServedPath(file.Name);
            long price = 0;
            if (file.DafIndex == "F")
            {
                var valid = DateTime.TryParseExact(account.FlatEnd, "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var end);
                if (!valid || end <= DateTime.Now) return Json(new { id = 3, msg = "정액제 이용권이 없습니다" });
            }
            else if (file.DafIndex != "E")
            {
                price = Math.Max(1, (new FileInfo(path).Length + MiB - 1) / MiB);
                if (account.Packet + account.FreePacket < price) return Json(new { id = 2, msg = "패킷이 부족합니다" });
                var fromPacket = Math.Min(account.Packet, price);
                account.Packet -= fromPacket;
                account.FreePacket -= price - fromPacket;
            }
            var logId = ++logIdSeq;
            tokens[logId] = new Token(user, path);
            var dealCode = Field(form, "dc") == "12" ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)) : "";
            var url = file.ViaFileServer ? "" : $"https://{Host}/dl/{logId}";
            return Json(new { id = 0, logid = logId, url, dealCode, sellPrice = price });
        }
    }

    private IResult Download(long logId)
    {
        Token? token;
        lock (gate) token = tokens.GetValueOrDefault(logId);
        return token == null ? Results.NotFound() : Results.File(token.Path, "application/octet-stream", enableRangeProcessing: true);
    }

    private IResult Complete(Dictionary<string, string> form)
    {
        lock (gate)
        {
            var issued = long.TryParse(Field(form, "logid"), out var logId)
                && tokens.TryGetValue(logId, out var token) && token.User == Field(form, "u");
            return Json(new { id = Authenticated(form) != null && issued ? 0 : 5 });
        }
    }

    private IResult UploadToken(Dictionary<string, string> form)
    {
        var (pi, mi, idx, name) = (Field(form, "pi"), Field(form, "mi"), Field(form, "idx"), Path.GetFileName(Field(form, "filename")));
        if (!long.TryParse(Field(form, "filesize"), out var size) || name == "") return Json(new { id = 1, msg = "잘못된 요청입니다" });
        var key = UploadKey(pi, mi, idx, name, size);
        lock (gate)
        {
            if (!OwnsPost(form)) return Json(new { id = 1, msg = "업로드 권한이 없습니다" });
            uploadKeys.Add(key);
        }
        Directory.CreateDirectory(Path.Combine(siteDir, "partial"));
        File.AppendAllText(PartialPath(key), "");
        return Json(new
        {
            id = 0, url = $"https://{Host}/up/{key}", upsizeUrl = $"https://{Host}/upsize/{key}",
            realpath = $"{pi}/{idx}/{name}", fsid = 1, servername = "standin", thumbs_n = ThumbsFor(name),
        });
    }

    private async Task<IResult> PutAsync(string key, HttpRequest request)
    {
        lock (gate)
            if (!uploadKeys.Contains(key)) return Results.NotFound();
        var path = PartialPath(key);
        var held = Held(path);
        if (!long.TryParse(request.Headers["X-Upload-Offset"], out var offset) || offset != held)
            return Results.Text(held.ToString(), statusCode: 409);
        lock (gate) putOffsets.Add(offset);
        await using (var file = new FileStream(path, FileMode.Append, FileAccess.Write))
            await request.Body.CopyToAsync(file);
        return Results.Text(Held(path).ToString());
    }

    private async Task<IResult> FinalizeAsync(Dictionary<string, string> form)
    {
        var (pi, mi, idx, name) = (Field(form, "pi"), Field(form, "mi"), Field(form, "idx"), Path.GetFileName(Field(form, "filename")));
        if (!long.TryParse(Field(form, "filesize"), out var size) || name == "") return Json(new { id = 1, msg = "잘못된 요청입니다" });
        lock (gate)
            if (!OwnsPost(form)) return Json(new { id = 1, msg = "업로드 권한이 없습니다" });
        var key = UploadKey(pi, mi, idx, name, size);
        var partial = PartialPath(key);
        if (!File.Exists(partial)) return Json(new { id = 4, msg = "no upload" });
        if (Held(partial) < size) return Json(new { id = 3, msg = "partial kept" });
        var (md5, hash1m) = await Task.Run(() => Hashes(partial));
        if (!md5.Equals(Field(form, "md5"), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partial);
            return Json(new { id = 2, msg = "md5 mismatch" });
        }
        var stored = Path.Combine(siteDir, "posts", $"{pi}_{mi}_{idx}", name);
        Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
        File.Move(partial, stored, overwrite: true);
        long afIndex, cIndex;
        lock (gate)
        {
            afIndex = ++afIndexSeq;
            cIndex = ++cIndexSeq;
            uploadKeys.Remove(key);
            registrations.Add(new Registration(pi, mi, idx, name, md5, hash1m, new FileInfo(stored).Length, stored,
                new Dictionary<string, string>(form)));
        }
        return Json(new { id = 0, afindex = afIndex, cindex = cIndex, thumbs_n = ThumbsFor(name), realpath = $"{pi}/{idx}/{name}" });
    }

    private IResult Intent(string method, Dictionary<string, string> form)
    {
        lock (gate)
        {
            var key = PostKey(Field(form, "pi"), Field(form, "mi"), Field(form, "idx"));
            if (!OwnsPost(form)) return Json(new { id = 1 });
            if (method == "DELETE")
            {
                intents.Remove(key);
                return Json(new { id = 0 });
            }
            if (!intents.TryGetValue(key, out var files)) return Json(new { id = 1 });
            return Json(new { id = 0, files = files.Select(f => new { name = f.Name, size = f.Size, path = f.Path }) });
        }
    }

    private async Task<IResult> ThumbsAsync(Dictionary<string, string> form, IFormFileCollection? files)
    {
        lock (gate)
            if (Authenticated(form) == null) return Json(new { id = 1 });
        if (files == null || !int.TryParse(Field(form, "n"), out var n) || n != files.Count || !long.TryParse(Field(form, "af"), out var af))
            return Json(new { id = 1 });
        var frames = new List<IFormFile>();
        for (var i = 0; i < n; i++)
        {
            if (files.GetFile("f" + i) is not { } frame) return Json(new { id = 1 });
            var head = new byte[2];
            await using (var s = frame.OpenReadStream())
                if (await s.ReadAtLeastAsync(head, 2, throwOnEndOfStream: false) < 2 || head[0] != 0xFF || head[1] != 0xD8)
                    return Json(new { id = 1 });
            frames.Add(frame);
        }
        var dir = Path.Combine(siteDir, "thumbs", af.ToString());
        Directory.CreateDirectory(dir);
        var paths = new List<string>();
        foreach (var frame in frames)
        {
            var path = Path.Combine(dir, frame.Name + ".jpg");
            await using (var file = File.Create(path))
                await frame.CopyToAsync(file);
            paths.Add(path);
        }
        lock (gate) thumbs.Add(new ThumbPost(af, Field(form, "meta"), paths));
        return Json(new { id = 0 });
    }

    private Account? Authenticated(Dictionary<string, string> form) =>
        accounts.TryGetValue(Field(form, "u"), out var a) && a.Cred == Field(form, "c") ? a : null;

    private bool OwnsPost(Dictionary<string, string> form) =>
        Authenticated(form) != null && uploadJobs.Values.Any(j =>
            j.User == Field(form, "u") && j.Pi == Field(form, "pi") && j.Mi == Field(form, "mi") && j.Idx == Field(form, "idx"));

    private ServedFile? FindServed(string user, string cIndex) =>
        downloadJobs.Values.Where(j => j.User == user).SelectMany(j => j.Files)
            .FirstOrDefault(f => f.CIndex.ToString() == cIndex).File;

    private string ServedPath(string name) => Path.Combine(folder, Path.GetFileName(name));

    private string PartialPath(string key) => Path.Combine(siteDir, "partial", Path.GetFileName(key));

    private int ThumbsFor(string name) => VideoExtensions.Contains(Path.GetExtension(name).ToLowerInvariant()) ? ThumbsN : 0;

    private static long Held(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;

    private static string PostKey(string pi, string mi, string idx) => $"{pi}/{mi}/{idx}";

    private static string UploadKey(string pi, string mi, string idx, string name, long size) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes($"{pi}/{mi}/{idx}/{name}/{size}")))[..32];

    private static (string Md5, string Hash1m) Hashes(string path)
    {
        using var file = File.OpenRead(path);
        var head = new byte[Math.Min(file.Length, MiB)];
        file.ReadExactly(head);
        file.Position = 0;
        return (Convert.ToHexStringLower(MD5.HashData(file)), Convert.ToHexStringLower(MD5.HashData(head)));
    }

    private static string Field(Dictionary<string, string> form, string key) => form.TryGetValue(key, out var v) ? v : "";

    private static IResult Json(object value) =>
        Results.Text(JsonSerializer.Serialize(value, JsonOptions), "application/json; charset=utf-8");

    private static IResult Xml(XElement root) =>
        Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root, "text/xml; charset=utf-8");
}
