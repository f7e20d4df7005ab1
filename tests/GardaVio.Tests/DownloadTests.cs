using GardaVio.Core;
using GardaVio.ViewModels;

namespace GardaVio.Tests;

public class DownloadTests
{
    /// <summary>
    /// Keeps every progress value reported, in order; the lock guards the list in case Report is
    /// called from another thread.
    /// </summary>
    private sealed class Reports : IProgress<long>
    {
        public readonly List<long> Values = new();
        public void Report(long value) { lock (Values) Values.Add(value); }
    }

    /// <summary>
    /// The user id comes from Site.NewId, the credential is "pw-" plus the user and the job id is
    /// "job-" plus the user. A balance is set only when packets is above zero; otherwise the
    /// account keeps zero packets.
    /// </summary>
    private static (string user, string job) Job(long packets, params WebHard.StandInSite.ServedFile[] files)
    {
        var user = Site.NewId("dl");
        Site.Server.AddUser(user, "pw-" + user);
        if (packets > 0) Site.Server.SetBalance(user, packets);
        Site.Server.AddDownloadJob("job-" + user, user, files);
        return (user, "job-" + user);
    }

    /// <summary>
    /// A fresh GUID-named folder per call, so a partial file left by one test can't be resumed by
    /// another.
    /// </summary>
    private static string NewDir() => Directory.CreateDirectory(Path.Combine(Site.Root, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public async Task Session_lists_the_job_once_with_mode_and_balance()
    {
        // The job can be added before the files exist, because the site reads sizes and hashes
        // only when the list is requested.
        var (user, job) = Job(500, new("list-a.bin"), new("list-b.bin"));
        Site.Serve("list-a.bin", 1000);
        Site.Serve("list-b.bin", 2000);
        var session = new DownloadSession(Site.Server.Host, user, job, "");
        var vm = new DownloadViewModel(session);

        await vm.LoadAsync();
        // Appending the same session again must not add its files twice; the assertion below
        // expects two names, not four.
        await vm.AppendAsync(session);

        Assert.Equal(new[] { "list-a.bin", "list-b.bin" }, vm.Files.Select(f => f.Name));
        Assert.Equal("패킷모드", vm.Mode);
        Assert.Equal("남은 패킷 500", vm.BalanceText);
        Assert.Equal("대기 중", vm.StatusText);
    }

    [Fact]
    public async Task Unknown_job_shows_the_expiry_text()
    {
        var vm = new DownloadViewModel(new DownloadSession(Site.Server.Host, "nobody", "no-such-job", ""));
        await vm.LoadAsync();
        Assert.Empty(vm.Files);
        Assert.Equal("다운로드 정보가 만료되었습니다. 사이트에서 다시 받아주세요.", vm.StatusText);
    }

    [Fact]
    public async Task Engine_brings_files_over_http_and_the_file_server_resuming_a_partial_file()
    {
        var http = Site.Serve("eng-http.bin", 3_000_000);
        var fp = Site.Serve("eng-fp.bin", 2_500_000);
        var (user, job) = Job(100, new("eng-http.bin"), new("eng-fp.bin", ViaFileServer: true));
        var m = await new ManifestClient(null).FetchAsync(Site.Server.Host, user, job);
        var dir = NewDir();
        // Leaves the first 1,000,000 bytes as a partial file in the save folder, so the
        // file-server download should resume from there.
        File.WriteAllBytes(Path.Combine(dir, "eng-fp.bin"), File.ReadAllBytes(fp)[..1_000_000]);
        var engine = new DownloadEngine(dir, null);

        foreach (var (f, served) in m.Files.Zip(new[] { http, fp }))
        {
            var progress = new Reports();
            var path = await engine.DownloadAsync(f, m.UserId, m.UserPass, m.FpVersion, Site.Server.Host, progress, default);
            Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(path));
            if (f.Name == "eng-fp.bin") Assert.True(progress.Values.Min() > 1_000_000, "resumed from the partial file");
        }
        // One completion post per file; filtering by user ignores posts from other tests on the
        // shared server.
        Assert.Equal(2, Site.Server.Posts("pc_complete.do").Count(p => p["u"] == user));
        // Each file costs its size in MiB, rounded up: 3,000,000 bytes is about 2.86 MiB, so 3
        // packets, and 2,500,000 bytes is about 2.38 MiB, so also 3, leaving 94.
        Assert.Equal(100 - 3 - 3, Site.Server.Packets(user));
    }

    [Fact]
    public async Task Unpaid_packet_file_is_refused_and_a_free_file_needs_no_balance()
    {
        Site.Serve("unpaid.bin", 5000);
        Site.Serve("free.bin", 5000);
        // With no packets the 5000-byte file still costs the minimum of 1 packet and is refused;
        // DafIndex "E" skips pricing.
        var (user, job) = Job(0, new("unpaid.bin"), new("free.bin", DafIndex: "E"));
        var m = await new ManifestClient(null).FetchAsync(Site.Server.Host, user, job);
        var engine = new DownloadEngine(NewDir(), null);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            engine.DownloadAsync(m.Files[0], m.UserId, m.UserPass, m.FpVersion, Site.Server.Host, new Reports(), default));
        Assert.Equal("패킷이 부족합니다", ex.Message);
        var path = await engine.DownloadAsync(m.Files[1], m.UserId, m.UserPass, m.FpVersion, Site.Server.Host, new Reports(), default);
        Assert.Equal(5000, new FileInfo(path).Length);
    }

    [Fact]
    public void Save_folder_checks()
    {
        var dir = NewDir();
        var file = Path.Combine(dir, "not-a-folder");
        File.WriteAllText(file, "x");

        Assert.False(DownloadViewModel.IsUsableDir(" "));
        Assert.False(DownloadViewModel.IsUsableDir("bad\0name"));
        Assert.True(DownloadViewModel.IsUsableDir(dir));
        // Directory.GetFiles below throws on a missing folder, so CanWriteDir must leave "new" in
        // place, and it must be empty.
        Assert.True(DownloadViewModel.DriveReady(dir));
        Assert.True(DownloadViewModel.CanWriteDir(Path.Combine(dir, "new")));
        // A path under an existing file can't become a folder, so this is not writable.
        Assert.False(DownloadViewModel.CanWriteDir(Path.Combine(file, "sub")));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "new")));
    }
}
