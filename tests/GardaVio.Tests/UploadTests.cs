/*
 * Drives UploadViewModel against the shared site. Each test registers a user and an upload job for
 * one post idx, adds local files, runs StartAsync, and checks item statuses and the site's
 * registrations and posted forms. Cases cover reserved files found by path or by name in
 * Downloads, a stopped and resumed large upload, two posts in one view, failing items, block-list
 * checks, and the demo run with no session.
 */
using GardaVio.Core;
using GardaVio.ViewModels;

namespace GardaVio.Tests;

public class UploadTests
{
    private static readonly string Downloads = Path.Combine(Site.Home, "Downloads");

    /// <summary>
    /// The job id combines user and idx, so each post a test creates has its own job.
    /// </summary>
    private static DownloadSession Post(string user, string idx, string title)
    {
        Site.Server.AddUser(user, "pw-" + user);
        Site.Server.AddUploadJob("up-" + user + idx, user, "7", "3", idx, title);
        return new DownloadSession(Site.Server.Host, user, "up-" + user + idx, "pw-" + user);
    }

    private static string Local(string folder, string name, int size)
    {
        Directory.CreateDirectory(folder);
        var p = Path.Combine(folder, name);
        File.WriteAllBytes(p, Site.Bytes(name, size));
        return p;
    }

    /// <summary>
    /// Every view here has AutoAddFiles off; reserved files still appear on LoadAsync, as the first
    /// test shows.
    /// </summary>
    private static UploadViewModel Vm(DownloadSession? s, BtfsService? btfs = null) => new(s, btfs) { AutoAddFiles = false };

    [Fact]
    public async Task Reserved_files_are_found_uploaded_and_registered_under_the_post()
    {
        var user = Site.NewId("up");
        var s = Post(user, "501", "첫 게시물");
        var byPath = Local(Path.Combine(Site.Root, "elsewhere"), "by-path.bin", 1_500_000);
        var byName = Local(Downloads, "by-name.bin", 700_000);
        // by-path.bin is reserved with its full path; by-name.bin has an empty path, so it must be
        // found by name in Downloads.
        Site.Server.Reserve("7", "3", "501", ("by-path.bin", 1_500_000, byPath), ("by-name.bin", 700_000, ""));
        var vm = Vm(s);

        await vm.LoadAsync();
        Assert.Equal("첫 게시물", vm.TargetTitle);
        Assert.Equal(new[] { byPath, byName }, vm.Files.Cast<UploadItem>().Select(f => f.SourcePath));
        // Loading clears the site's intent for the post, but not synchronously, so the test waits
        // before starting.
        await Site.Until(() => !Site.Server.HasIntent("7", "3", "501"));

        await vm.StartAsync();

        Assert.All(vm.Files, f => Assert.Equal("완료", f.Status));
        foreach (var path in new[] { byPath, byName })
        {
            var bytes = File.ReadAllBytes(path);
            var r = Site.Server.Registrations.Single(x => x.Idx == "501" && x.FileName == Path.GetFileName(path));
            Assert.Equal(bytes, File.ReadAllBytes(r.StoredPath));
            // hash_1m is the MD5 of the first 1 MiB. For the 1,500,000-byte file that is bytes 0
            // to 1,048,575; for the 700,000-byte file it is the whole content, so it equals md5.
            Assert.Equal((Site.Md5(bytes), Site.Md5(bytes[..Math.Min(bytes.Length, 1 << 20)])), (r.Form["md5"], r.Form["hash_1m"]));
        }
        Assert.Equal("올림 2/2", vm.Summary);
    }

    [Fact]
    public async Task Reserved_file_found_in_two_folders_is_marked_ambiguous_and_waits()
    {
        var user = Site.NewId("up");
        var s = Post(user, "502", "중복");
        Local(Downloads, "twice.bin", 1000);
        // The same name and size in Downloads and its sub folder give two matches, so the item is
        // marked ambiguous and left waiting.
        Local(Path.Combine(Downloads, "sub"), "twice.bin", 1000);
        Site.Server.Reserve("7", "3", "502", ("twice.bin", 1000, ""));
        var vm = Vm(s);

        await vm.LoadAsync();

        var item = Assert.Single(vm.Files);
        Assert.True(item.IsAmbiguous);
        Assert.Equal("전송대기", item.Status);
    }

    [Fact]
    public async Task Stopped_upload_is_kept_partial_and_the_next_start_sends_the_rest()
    {
        var user = Site.NewId("up");
        var vm = Vm(Post(user, "503", "이어올리기"));
        await vm.LoadAsync();
        var big = Local(Path.Combine(Site.Root, "big"), "big.bin", 200_000_000);
        vm.AddFiles(new[] { big });
        var item = vm.Files.Single();
        bool stop = true;
        item.PropertyChanged += (_, e) =>
        {
            // The stop fires only at the first progress strictly between 0 and 50 percent, and
            // only while stop is true.
            if (stop && e.PropertyName == nameof(TransferItem.Percent) && item.Percent is > 0 and < 50) vm.StopCommand.Execute(null);
        };

        await vm.StartAsync();
        Assert.Equal(("이어올리기", "중단됨"), (item.Status, vm.StatusText));
        // A stopped upload still posts pc_upload_finalize.do for the file, yet nothing is
        // registered under the post.
        var partial = Site.Server.Posts("pc_upload_finalize.do").Last(p => p["u"] == user);
        Assert.Equal("big.bin", partial["filename"]);
        Assert.Empty(Site.Server.Registrations.Where(r => r.Idx == "503"));

        stop = false;
        await vm.StartAsync();

        Assert.Equal("완료", item.Status);
        var reg = Site.Server.Registrations.Single(r => r.Idx == "503");
        Assert.Equal(Site.Md5(File.ReadAllBytes(big)), reg.Md5);
        // A PUT at a nonzero offset shows that the second run continued from the size the site
        // already held.
        Assert.True(Site.Server.PutOffsets.Any(o => o > 0), "the second start continued from the held size");
    }

    [Fact]
    public async Task Second_post_tags_items_and_a_file_goes_once_to_each_post()
    {
        var user = Site.NewId("up");
        var vm = Vm(Post(user, "504", "게시물 A"));
        await vm.LoadAsync();
        var file = Local(Path.Combine(Site.Root, "multi"), "multi.bin", 1000);
        vm.AddFiles(new[] { file });
        await vm.AppendAsync(Post(user, "505", "게시물 B"));
        // The same file added twice after switching to post B yields one more item only, tagged
        // with B's title.
        vm.AddFiles(new[] { file, file });

        Assert.Equal("게시물 B", vm.AddTargetLabel);
        Assert.Equal(new[] { "게시물 A", "게시물 B" }, vm.Files.Select(f => f.TargetTag));
    }

    [Fact]
    public async Task Missing_source_fails_its_item_and_the_run_goes_on()
    {
        var vm = Vm(Post(Site.NewId("up"), "506", "오류"));
        await vm.LoadAsync();
        var gone = Local(Path.Combine(Site.Root, "gone"), "gone.bin", 100);
        var kept = Local(Path.Combine(Site.Root, "gone"), "kept.bin", 100);
        vm.AddFiles(new[] { gone, kept });
        // Deleting after adding makes the first item fail at start, while the run still completes
        // the second.
        File.Delete(gone);

        await vm.StartAsync();

        Assert.True(vm.Files[0].IsError);
        Assert.StartsWith("파일이 비어 있거나", vm.Files[0].StatusDetail);
        Assert.Equal("완료", vm.Files[1].Status);
    }

    [Fact]
    public async Task File_without_a_loaded_target_fails_and_nothing_is_registered()
    {
        var user = Site.NewId("up");
        Site.Server.AddUser(user, "pw");
        var vm = Vm(new DownloadSession(Site.Server.Host, user, "no-such-job", "pw"));
        await vm.LoadAsync();
        // An unknown job id leaves the title at its load-failure text; files added afterwards fail
        // and nothing is registered.
        Assert.Equal("(불러오기 실패)", vm.TargetTitle);
        vm.AddFiles(new[] { Local(Path.Combine(Site.Root, "no-target"), "orphan.bin", 100) });

        await vm.StartAsync();

        Assert.True(vm.Files[0].IsError);
        Assert.DoesNotContain(Site.Server.Registrations, r => r.FileName == "orphan.bin");
    }

    [Fact]
    public async Task Listed_upload_is_blocked_and_reported_and_an_unlisted_one_carries_its_filtering_key()
    {
        var user = Site.NewId("up");
        var vm = Vm(Post(user, "507", "검사"), Site.Btfs());
        await vm.LoadAsync();
        var dir = Path.Combine(Site.Root, "drm-up");
        var bad = Local(dir, "listed.bin", 3000);
        var good = Local(dir, "clean.bin", 3000);
        Site.BlockList("19\tlisted.bin");
        vm.AddFiles(new[] { bad, good });

        await vm.StartAsync();

        Assert.True(vm.Files[0].IsBlocked);
        Assert.Equal("불촬물", vm.Files[0].Status);
        var report = Site.Server.Posts("pc_blocked.do").Single(p => p["u"] == user);
        // Code 19 on the name listed.bin blocks that upload, and the report carries code xban19,
        // the file's MD5 and flow "up".
        Assert.Equal(("불촬물", "xban19", Site.Md5(File.ReadAllBytes(bad)), "up"), (report["type"], report["code"], report["hash"], report["flow"]));
        var reg = Site.Server.Registrations.Single(r => r.Idx == "507");
        Assert.Equal("fk-" + Site.Md5(File.ReadAllBytes(good)), reg.Form["fk"]);
    }

    [Fact]
    public async Task Demo_simulates_and_completed_or_selected_items_are_removed()
    {
        var vm = Vm(null);
        await vm.LoadAsync();
        var dir = Path.Combine(Site.Root, "demo");
        vm.AddFiles(new[] { Local(dir, "d1.bin", 10), Local(dir, "d2.bin", 10), Local(dir, "d3.bin", 10) });
        // RemoveSelectedCommand takes the list of items to drop; here that is the third file,
        // leaving two.
        vm.RemoveSelectedCommand.Execute(new List<TransferItem> { vm.Files[2] });
        Assert.Equal(2, vm.Files.Count);

        await vm.StartAsync();
        Assert.All(vm.Files, f => Assert.Equal("완료", f.Status));
        vm.RemoveCompletedCommand.Execute(null);

        Assert.Empty(vm.Files);
    }
}
