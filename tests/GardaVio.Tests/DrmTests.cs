/*
 * Tests the download engine's block-list checks. Each test gives a new user a download job,
 * fetches its manifest, and downloads entries through a BtfsService whose blocklist.txt it
 * rewrites. A key that is a file name is matched before any bytes arrive. A key that is a content
 * MD5 is matched only after the file is received.
 */
using GardaVio.Core;
using WebHard;

namespace GardaVio.Tests;

/// <summary>The download DRM checks through the btfsclient stand-in (blocklist.txt in its lib folder).</summary>
public class DrmTests
{
    /// <summary>
    /// Each call downloads into a new GUID-named folder under Site.Root, so tests never share
    /// files.
    /// </summary>
    private static async Task<(Manifest m, DownloadEngine engine, string dir)> Prepare(string user, params string[] names)
    {
        Site.Server.AddUser(user, "pw-" + user);
        Site.Server.SetBalance(user, 50);
        Site.Server.AddDownloadJob("job-" + user, user, names.Select(n => new StandInSite.ServedFile(n)).ToArray());
        var m = await new ManifestClient(null).FetchAsync(Site.Server.Host, user, "job-" + user);
        var dir = Directory.CreateDirectory(Path.Combine(Site.Root, Guid.NewGuid().ToString("N"))).FullName;
        return (m, new DownloadEngine(dir, Site.Btfs()), dir);
    }

    private static Task<string> Get(DownloadEngine e, Manifest m, int i) =>
        e.DownloadAsync(m.Files[i], m.UserId, m.UserPass, m.FpVersion, Site.Server.Host, new Progress<long>(), default);

    [Fact]
    public async Task Listed_file_is_blocked_before_its_bytes_and_a_changed_file_after_them()
    {
        Site.Serve("drm-name.bin", 4000);
        var changed = Site.Serve("drm-changed.bin", 4000);
        var (m, engine, dir) = await Prepare(Site.NewId("drm"), "drm-name.bin", "drm-changed.bin");
        var newContent = Site.Bytes("other", 4000);
        // The served file gets its new content only after the manifest is fetched. The manifest's
        // Md5Sum still describes the old bytes, so only the received bytes match the code-15 hash
        // entry.
        Site.BlockList("10\tdrm-name.bin", "15\t" + Site.Md5(newContent));
        File.WriteAllBytes(changed, newContent);

        var before = await Assert.ThrowsAsync<BtfsBlockedException>(() => Get(engine, m, 0));
        Assert.Equal(("저작권", Btfs.BAN), (before.Category, before.Code));
        Assert.False(File.Exists(Path.Combine(dir, "drm-name.bin")));
        // No pc_download.do post carries this cIndex, which shows the name entry blocks before the
        // download is requested.
        Assert.DoesNotContain(Site.Server.Posts("pc_download.do"), p => p.GetValueOrDefault("cIndex") == m.Files[0].CIndex);
        await BlockReportClient.ReportAsync(Site.Server.Host, m.UserId, m.UserPass, before, "down");
        var report = Site.Server.Posts("pc_blocked.do").Single(p => p["u"] == m.UserId);
        // The report's hash is the manifest's Md5Sum, and its path is where the file would have
        // been saved.
        Assert.Equal(("ban", m.Files[0].Md5Sum, "down", Path.Combine(dir, "drm-name.bin")),
                     (report["code"], report["hash"], report["flow"], report["path"]));

        // The hash block comes after the bytes arrive, yet the file is still not left in the
        // folder.
        var after = await Assert.ThrowsAsync<BtfsBlockedException>(() => Get(engine, m, 1));
        Assert.Equal("음란물", after.Category);
        Assert.False(File.Exists(Path.Combine(dir, "drm-changed.bin")));
    }

    [Fact]
    public async Task Charged_file_is_bought_with_the_deal_code_and_its_filtering_key_goes_to_the_token()
    {
        var bytes = File.ReadAllBytes(Site.Serve("drm-charge.bin", 3000));
        var user = Site.NewId("drm");
        var (m, engine, _) = await Prepare(user, "drm-charge.bin");
        Site.BlockList("12\t" + Site.Md5(bytes));

        await Get(engine, m, 0);

        // The last post with a cIndex is the download token: dc carries code 12 and fk the
        // filtering key.
        var token = Site.Server.Posts("pc_download.do").Last(p => p["u"] == user && p.ContainsKey("cIndex"));
        Assert.Equal(("12", "fk-" + Site.Md5(bytes)), (token["dc"], token["fk"]));
        Assert.Matches($"buy {Site.Md5(bytes)} {user} \\S+", Site.BtfsLog());
        Assert.Contains($"down {Site.Md5(bytes)} {user}", Site.BtfsLog());
        Assert.Equal(Btfs.CHARGE, m.Files[0].DrmCode);
    }

    [Fact]
    public async Task Special_pd_and_all_pass_level_skip_the_check()
    {
        Site.Serve("drm-skip.bin", 2000);
        Site.BlockList("10\tdrm-skip.bin");
        var (m, engine, dir) = await Prepare(Site.NewId("drm"), "drm-skip.bin");
        await Assert.ThrowsAsync<BtfsBlockedException>(() => Get(engine, m, 0));

        m.Files[0].PassLevel = "1";
        Assert.True(File.Exists(await Get(engine, m, 0)));

        m.Files[0].PassLevel = "0";
        // MagicPds lives on the server shared by the whole run, so the finally clears it again.
        Site.Server.MagicPds = new[] { 999999 };
        try { Assert.True(File.Exists(await Get(new DownloadEngine(dir, Site.Btfs()), m, 0))); }
        finally { Site.Server.MagicPds = Array.Empty<int>(); }
        Assert.Null(m.Files[0].DrmCode);
    }
}
