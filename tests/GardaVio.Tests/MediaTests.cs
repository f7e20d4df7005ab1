/*
 * Builds a three-second mkv with ffmpeg and uploads it through a view with ConvertMkv set. It
 * checks that the site registers a movie.mp4 and the subtitle beside the mkv, and that the
 * temporary mp4 is deleted. It also checks that a thumbnail set is posted later with the clip's
 * size, duration and capture times.
 */
using System.Diagnostics;
using System.Text.Json;
using GardaVio.Core;
using GardaVio.ViewModels;

namespace GardaVio.Tests;

/// <summary>mkv to mp4 and thumbnails with Debian's ffmpeg.</summary>
public class MediaTests
{
    [Fact]
    public async Task Mkv_goes_up_as_mp4_with_its_subtitle_and_its_thumbnails_are_posted()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Site.Root, "media")).FullName;
        var mkv = Path.Combine(dir, "movie.mkv");
        // The lavfi inputs give a 160x120 test picture at 10 fps and a sine tone, encoded as mpeg4
        // and AAC. The later width, height and duration asserts rest on these values.
        var ffmpeg = Process.Start("ffmpeg", new[] { "-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=duration=3:size=160x120:rate=10",
            "-f", "lavfi", "-i", "sine=duration=3", "-c:v", "mpeg4", "-c:a", "aac", "-shortest", mkv });
        await ffmpeg.WaitForExitAsync();
        File.WriteAllText(Path.Combine(dir, "movie.ko.srt"), "1\n00:00:00,000 --> 00:00:01,000\n안녕\n");
        var user = Site.NewId("media");
        Site.Server.AddUser(user, "pw");
        Site.Server.AddUploadJob("media-" + user, user, "9", "9", "901", "영상");
        var vm = new UploadViewModel(new DownloadSession(Site.Server.Host, user, "media-" + user, "pw")) { AutoAddFiles = false, ConvertMkv = true };
        await vm.LoadAsync();

        vm.AddFiles(new[] { mkv });
        // Adding the mkv also picks up movie.ko.srt beside it, listed after the video.
        Assert.Equal(new[] { "movie.mkv", "movie.ko.srt" }, vm.Files.Select(f => f.Name));
        await vm.StartAsync();

        Assert.All(vm.Files, f => Assert.Equal("완료", f.Status));
        var mp4 = Site.Server.Registrations.Single(r => r.Idx == "901" && r.FileName == "movie.mp4");
        // Bytes 4 to 8 of an MP4 file hold the ftyp box type, so the stored upload is an MP4
        // container that keeps the mpeg4 video codec.
        Assert.Equal("ftyp"u8.ToArray(), File.ReadAllBytes(mp4.StoredPath)[4..8]);
        Assert.Equal("mpeg4", MediaConvert.Inspect(mp4.StoredPath).VCodec);
        Assert.False(File.Exists(((UploadItem)vm.Files[0]).SourcePath), "the temporary mp4 is deleted");
        Assert.Contains(Site.Server.Registrations, r => r.Idx == "901" && r.FileName == "movie.ko.srt");

        // The thumbnail post arrives after StartAsync returns, so the test polls. The 3-second
        // clip is expected to give three frames and three ctimes.
        await Site.Until(() => Site.Server.Thumbs.Any(t => t.Meta.Contains("\"fileext\":\"mp4\"")));
        var thumbs = Site.Server.Thumbs.Single(t => t.Meta.Contains("\"fileext\":\"mp4\""));
        Assert.Equal(3, thumbs.FramePaths.Count);
        using var meta = JsonDocument.Parse(thumbs.Meta);
        Assert.Equal((160, 120, 3), (meta.RootElement.GetProperty("width").GetInt32(), meta.RootElement.GetProperty("height").GetInt32(),
                                     meta.RootElement.GetProperty("ctimes").GetArrayLength()));
        Assert.InRange(meta.RootElement.GetProperty("duration").GetDouble(), 2.5, 3.5);
    }
}
