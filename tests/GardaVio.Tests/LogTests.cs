/*
 * Checks that SendLogCommand posts the log text, version and note to pc_log.do and reports the
 * result in StatusText.
 */
using GardaVio.Core;
using GardaVio.ViewModels;

namespace GardaVio.Tests;

public class LogTests
{
    [Fact]
    public async Task Send_log_command_leaves_the_log_with_the_site_and_shows_the_ticket()
    {
        var user = Site.NewId("log");
        Log.Info("log test line " + user);
        var vm = new DownloadViewModel(new DownloadSession(Site.Server.Host, user, "none", ""));

        vm.SendLogCommand.Execute("화면이 멈춤");
        // Execute returns before the post finishes, so the test polls StatusText.
        await Site.Until(() => vm.StatusText.Contains("접수 번호"));

        var sent = Site.Server.Posts("pc_log.do").Single(p => p["u"] == user);
        Assert.Contains("log test line " + user, sent["log"]);
        Assert.Equal((UpdateService.CurrentVersionText(), "화면이 멈춤"), (sent["v"], sent["note"]));
        Assert.Matches("접수 번호: L\\d+$", vm.StatusText);
    }

    [Fact]
    public async Task Send_log_shows_the_failure_when_the_site_is_down()
    {
        // Nothing is expected to listen on port 1, so sending fails and the view shows its failure
        // text.
        var vm = new DownloadViewModel(new DownloadSession("localhost:1", "u", "none", ""));
        vm.SendLogCommand.Execute(null);
        await Site.Until(() => vm.StatusText == "오류 로그를 보내지 못했습니다.");
    }
}
