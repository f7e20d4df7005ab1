using System.Net;
using System.Net.Http;
using System.Xml.Linq;

namespace GardaVio.Core;

/// <summary>
/// 작업 번호로 받기 목록(DownloadList)과 올리기 대상(UploadList)을 받아 온다.
/// 없는(만료된) 작업이나 빈 목록은 "expired"/"empty"가 든 예외로 알린다.
/// </summary>
public sealed class ManifestClient
{
    private readonly HttpClient _http;

    public ManifestClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    public async Task<Manifest> FetchAsync(string host, string user, string jobId, CancellationToken ct = default)
    {
        var root = await FetchListAsync(host, "pc_downlist.do", "DownloadList", user, jobId, ct);
        var m = new Manifest
        {
            UserId = Attr(root, "userid"),
            UserPass = Attr(root, "userpass"),
            FpVersion = Attr(root, "fpversion"),
            FileServer = Attr(root, "serverip"),
        };
        if (int.TryParse(Attr(root, "port"), out var port)) m.Port = port;
        foreach (var e in root.Elements("File"))
        {
            m.Files.Add(new ManifestFile
            {
                Name = Attr(e, "name"),
                Type = Attr(e, "type", "FILE"),
                Size = long.TryParse(Attr(e, "filesize"), out var size) ? size : 0,
                Hash1m = Attr(e, "fphash_1m"),
                ClubId = Attr(e, "club_id"),
                Title = Attr(e, "title"),
                FpFileInfo = Attr(e, "fp_file_info"),
                DAfIndex = Attr(e, "daf_index"),
                AfIndex = Attr(e, "af_index"),
                CIndex = Attr(e, "c_index"),
                Md5Sum = Attr(e, "md5sum"),
                Uploader = Attr(e, "fp_file_uploader"),
                Mi = Attr(e, "mi"),
                Idx = Attr(e, "idx"),
                CheckMureka = Attr(e, "is_mureka"),
                PassLevel = Attr(e, "pass_level", "0"),
                NoSendLog = Attr(e, "nosendlog", "0"),
                FileServerIp = m.FileServer,
            });
        }
        if (m.Files.Count == 0) throw new InvalidOperationException($"download list empty: job {jobId}");
        return m;
    }

    public async Task<UploadTarget> FetchUploadTargetAsync(string host, string user, string jobId, CancellationToken ct = default)
    {
        var root = await FetchListAsync(host, "pc_uplist.do", "UploadList", user, jobId, ct);
        var f = root.Element("File") ?? throw new InvalidOperationException($"upload list empty: job {jobId}");
        return new UploadTarget
        {
            Host = host,
            User = Attr(root, "userid"),
            UserPass = Attr(root, "userpass"),
            Dir = Attr(root, "dir"),
            ServerIp = Attr(root, "serverip"),
            Pi = Attr(f, "pi"),
            Mi = Attr(f, "mi"),
            Idx = Attr(f, "idx"),
            Fsid = Attr(f, "fsid"),
            Title = Attr(f, "title"),
            CheckMureka = Attr(f, "is_mureka"),
            PassLevel = Attr(f, "pass_level", "0"),
            NoSendLog = Attr(f, "nosendlog", "0"),
        };
    }

    private async Task<XElement> FetchListAsync(string host, string endpoint, string rootName, string user,
                                                string jobId, CancellationToken ct)
    {
        var url = $"https://{host}/action/{endpoint}?u={Uri.EscapeDataString(user)}&job={Uri.EscapeDataString(jobId)}";
        using var resp = await _http.GetAsync(url, ct);
        if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
            throw new InvalidOperationException($"job {jobId} expired ({(int)resp.StatusCode})");
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadAsStringAsync(ct);
        var root = string.IsNullOrWhiteSpace(body) ? null : XDocument.Parse(body).Root;
        if (root?.Name.LocalName != rootName) throw new InvalidOperationException($"{rootName} empty: job {jobId}");
        return root;
    }

    private static string Attr(XElement e, string name, string fallback = "") => (string?)e.Attribute(name) ?? fallback;
}
