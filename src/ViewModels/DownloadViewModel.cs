/*
 * Turns download manifests into a queue of DownloadItem rows and passes each row to a
 * DownloadEngine tied to the current target folder. Each manifest fetched for a session is added
 * to the list, and rows whose DedupKey is already listed are skipped. The target folder is read
 * from and saved to the per-user registry. Before a run, it is checked for a usable path, a
 * mounted drive and write permission, with a default under the user profile as the fallback.
 * Billing mode and balance text follow the file being sent. The balance is refreshed from the
 * account service after the first manifest and after each finished item.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using GardaVio.Core;

namespace GardaVio.ViewModels;

public sealed class DownloadViewModel : TransferViewModelBase
{
    /// <summary>
    /// When null, LoadAsync does nothing and the log host and balance refresh use a fixed default
    /// host.
    /// </summary>
    private readonly DownloadSession? _session;
    private readonly BtfsService? _btfs;
    /// <summary>
    /// Only the first fetched manifest is kept, because ??= ignores manifests appended later.
    /// </summary>
    private Manifest? _manifest;
    /// <summary>
    /// Null means the engine is rebuilt on next access; cleared whenever the target folder changes.
    /// </summary>
    private DownloadEngine? _engine;
    private readonly ICommand _removeSelected;
    /// <summary>
    /// Set before the first account lookup is awaited, so only one AppendAsync call fetches the
    /// balance; later updates come from RefreshBalanceAsync.
    /// </summary>
    private bool _accountFetched;
    protected override string LogHost => _session?.Host ?? "www.alvovia.example";
    protected override string? LogUser => _session?.User;

    /// <summary>
    /// Created on first use with the folder current at that moment, so clearing _engine is what
    /// makes a folder change take effect.
    /// </summary>
    private DownloadEngine Engine => _engine ??= new DownloadEngine(TargetDir, _btfs);

    public DownloadViewModel(DownloadSession? session = null, BtfsService? btfs = null)
    {
        _session = session;
        _btfs = btfs;
        _changeFolder = new RelayCommand(_ => PickFolder());
        _openFolder = new RelayCommand(_ => OpenFolder());
        _removeSelected = new RelayCommand(RemoveSelected);
        Summary = "받음 0/0";
    }

    public override ICommand RemoveSelectedCommand => _removeSelected;

    /// <summary>
    /// Rows whose status is the in-progress label stay; the rest are copied with ToList before
    /// removal, so Files is changed only after the selection has been read. A parameter that is not
    /// a list does nothing.
    /// </summary>
    private void RemoveSelected(object? param)
    {
        if (param is not System.Collections.IList list) return;
        foreach (var f in list.Cast<TransferItem>().Where(f => f.Status != "전송중").ToList())
            Files.Remove(f);
        QueueChanged();
    }

    /// <summary>
    /// Fire-and-forget balance refresh using the credentials stored on the finished item;
    /// non-download items are ignored.
    /// </summary>
    protected override void OnItemCompleted(TransferItem item)
    {
        if (item is DownloadItem d)
            _ = RefreshBalanceAsync(d.User, d.UserPass);
    }

    /// <summary>
    /// A null result or any exception leaves the previously shown balance in place.
    /// </summary>
    private async Task RefreshBalanceAsync(string user, string pass)
    {
        try
        {
            var a = await AccountClient.FetchAsync(_session?.Host ?? "www.alvovia.example", user, pass);
            if (a != null)
            {
                _remainingPacket = a.Remaining;
                _flatEnd = a.FlatEnd;
                OnPropertyChanged(nameof(BalanceText));
            }
        }
        catch { }
    }

    private string _mode = "패킷모드";
    /// <summary>
    /// -1 means unknown, and BalanceText then shows nothing in packet mode.
    /// </summary>
    private long _remainingPacket = -1;
    private string _flatEnd = "";
    public override string Mode => _mode;

    /// <summary>
    /// BalanceText depends on Mode, so both notifications are raised.
    /// </summary>
    private void SetMode(string m)
    {
        _mode = m;
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(BalanceText));
    }

    /// <summary>
    /// "F" maps to flat-rate, "E" to free, and anything else, including a null file or index, to
    /// packet mode.
    /// </summary>
    private static string ModeOf(ManifestFile? f) => (f?.DAfIndex) switch
    {
        "F" => "정액제",
        "E" => "무료",
        _ => "패킷모드"
    };

    /// <summary>
    /// Packet mode uses thousands separators, e.g. 1234567 gives "남은 패킷 1,234,567"; flat-rate shows
    /// the shortened expiry, or nothing if no end date is known.
    /// </summary>
    public override string BalanceText => Mode switch
    {
        "정액제" => string.IsNullOrEmpty(_flatEnd) ? "" : "만료 " + ShortDate(_flatEnd),
        "무료" => "",
        _ => _remainingPacket < 0 ? "" : $"남은 패킷 {_remainingPacket:N0}"
    };

    // "2026-06-30 23:59" → "26.06.30 23:59"
    private static string ShortDate(string s) =>
        s.Length >= 16 ? s.Substring(2, 8).Replace('-', '.') + s.Substring(10) : s;

    /// <summary>
    /// Read from the registry when the instance is created, before the constructor body runs.
    /// </summary>
    private string _targetDir = LoadSavedDir();
    public override string TargetDir => _targetDir;

    /// <summary>
    /// Used for folder picks and for permanent resets; it drops the cached engine and persists the
    /// path.
    /// </summary>
    private void SetTargetDir(string v)
    {
        _targetDir = v;
        _engine = null;                 // 폴더 바뀌면 엔진 재생성
        OnPropertyChanged(nameof(TargetDir));
        SaveDir(v);
    }

    private readonly ICommand _changeFolder;
    private readonly ICommand _openFolder;
    public override ICommand ChangeFolderCommand => _changeFolder;
    public override ICommand OpenFolderCommand => _openFolder;

    /// <summary>
    /// The folder is created first so the shell has something to open; failures are ignored.
    /// </summary>
    private void OpenFolder()
    {
        try
        {
            Directory.CreateDirectory(TargetDir);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TargetDir) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Starts at the current folder if it exists, otherwise the default; only OK changes and saves
    /// the folder.
    /// </summary>
    private void PickFolder()
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "저장 폴더 선택",
            UseDescriptionForTitle = true,
            SelectedPath = Directory.Exists(TargetDir) ? TargetDir : DefaultDir()
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            SetTargetDir(dlg.SelectedPath);
    }

    private static string DefaultDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "alvovia");

    // 절대경로이고 경로에 금지 문자가 없으면 사용 가능
    internal static bool IsUsableDir(string dir)
    {
        // GetFullPath resolves a relative path against the working directory before the rooted
        // check, and a path it rejects throws and gives false.
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            var full = Path.GetFullPath(dir);
            if (full.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            return Path.IsPathRooted(full);
        }
        catch { return false; }
    }

    // 드라이브가 붙어 있는지(fixed/USB/네트워크). 연결 끊김 시 false.
    internal static bool DriveReady(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            // Only the root is probed, e.g. "E:\data\x" checks "E:\", so a missing subfolder still
            // counts as ready.
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            return !string.IsNullOrEmpty(root) && Directory.Exists(root);
        }
        catch { return false; }
    }

    // 실제 쓰기 가능 여부(권한). 폴더가 없으면 만들어 보고 임시파일을 쓴다.
    internal static bool CanWriteDir(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            Directory.CreateDirectory(dir);
            // The random name avoids existing files, CreateNew never overwrites, and DeleteOnClose
            // removes the probe when the stream is disposed.
            var probe = Path.Combine(dir, ".yvwrite_" + Guid.NewGuid().ToString("N") + ".tmp");
            using var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing key or value returns the default without writing; a stored value that fails
    /// IsUsableDir is replaced in the registry by the default.
    /// </summary>
    private static string LoadSavedDir()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegPath);
            if (key?.GetValue("DownloadPath") is string d)
            {
                if (IsUsableDir(d)) return d;
                // 저장된 경로가 깨졌으면 조용히(예외 없이) 기본 다운로드 폴더로 돌아간다.
                Log.Error("saved download path is invalid, falling back to default: [" + d + "]");
                try { using var created = Registry.CurrentUser.CreateSubKey(RegPath); created?.SetValue("DownloadPath", DefaultDir()); } catch { }
            }
        }
        catch { } // 레지스트리 읽기 실패도 기본 폴더로 대체
        return DefaultDir();
    }

    private static void SaveDir(string dir)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegPath);
            key.SetValue("DownloadPath", dir);
        }
        catch { }
    }

    public override async Task LoadAsync()
    {
        if (_session != null)
            await AppendAsync(_session);
    }

    /// <summary>
    /// Called once per session. The list is kept across calls, and the first call also loads the
    /// account balance.
    /// </summary>
    public override async Task AppendAsync(DownloadSession session)
    {
        try
        {
            // The loading message appears only for an empty list, so appending does not hide the
            // current status.
            if (Files.Count == 0) StatusText = "파일 목록을 받는 중...";
            var client = new ManifestClient(null);
            var manifest = await client.FetchAsync(session.Host, session.User, session.JobId);
            _manifest ??= manifest;
            // 이어담기: 이미 목록에 있는 파일(같은 키)은 중복 추가하지 않음
            var seen = new HashSet<string>(Files.Select(f => f.DedupKey));
            // Rows are owned by the manifest's user id, falling back to the session user when it
            // is empty.
            string owner = string.IsNullOrEmpty(manifest.UserId) ? session.User : manifest.UserId;
            foreach (var f in manifest.Files)
            {
                if (f.IsFolder) continue;
                var item = new DownloadItem {
                    Name = f.Name, Size = f.Size, FileKey = f.Md5Sum, Hash1m = f.Hash1m,
                    FileServerIp = f.FileServerIp, Source = f,
                    User = owner, UserPass = manifest.UserPass, FpVersion = manifest.FpVersion,
                    Host = session.Host
                };
                if (seen.Add(item.DedupKey)) Files.Add(item);
            }
            UpdateSummary();
            // Mode follows the first row of the whole list, not the new manifest, so appending a
            // flat-rate manifest to a packet-mode list keeps packet mode.
            SetMode(ModeOf((Files.FirstOrDefault() as DownloadItem)?.Source));
            if (!_accountFetched)
            {
                _accountFetched = true;
                var acc = await AccountClient.FetchAsync(session.Host, owner, manifest.UserPass);
                if (acc != null)
                {
                    _remainingPacket = acc.Remaining;
                    _flatEnd = acc.FlatEnd;
                    OnPropertyChanged(nameof(BalanceText));
                }
            }
            // While a run is active its own status text is left alone.
            if (!IsRunning)
                StatusText = Files.Count > 0 ? "대기 중" : "받을 파일이 없습니다";
            QueueChanged();
            Log.Info($"manifest loaded: user={session.User} job={session.JobId} files={Files.Count}");
            // 자동 시작이 켜져 있으면 목록을 받자마자 바로 전송을 시작. 이미 돌고 있거나
            // 시작할 항목이 없으면 아무 일도 않는다.
            if (AutoStart && !IsRunning && Files.Any(f => f.Status != "완료" && !f.IsBlocked))
                StartAsync();
        }
        catch (Exception ex)
        {
            Log.Error("manifest fetch failed: user=" + session.User + " job=" + session.JobId, ex);
            // The user sees the ClassifyError text; the full exception goes to the log.
            StatusText = ClassifyError(ex);
        }
    }
    /// <summary>
    /// Rows without a manifest entry are never sent, which is why TransferOneAsync can assume
    /// Source is set.
    /// </summary>
    protected override bool CanTransfer(TransferItem item) => item is DownloadItem d && d.Source != null;

    protected override void OnItemStarting(TransferItem item)
    {
        var f = (DownloadItem)item;
        SetMode(ModeOf(f.Source));
        // The status shows the engine's hint for the file server address.
        StatusText = "파일을 전송중입니다…  (" + DownloadEngine.IpHint(f.FileServerIp) + ")";
    }

    /// <summary>
    /// Checks run in order and at most one fallback applies. A bad path or an unwritable folder
    /// resets to the default and saves it, while an unmounted drive switches only for this run.
    /// </summary>
    protected override void EnsureReadyToStart()
    {
        if (!IsUsableDir(TargetDir))
        {
            // 저장 폴더 경로가 깨짐 → 조용히(예외 없이) 기본 다운로드 폴더로 바꾸고 저장
            Log.Error("target dir unusable at start, resetting to default: [" + TargetDir + "]");
            SetTargetDir(DefaultDir());
            MessageBox.Show("저장 폴더 경로가 올바르지 않아 기본 폴더로 변경했습니다.\n필요하면 '변경'으로 다른 폴더를 선택해 주세요.",
                "저장 폴더", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (!DriveReady(TargetDir))
        {
            // 드라이브가 분리/미마운트 → 못 쓰는 값을 영구저장하지 않고 이번 실행만 기본 폴더
            Log.Error("target dir drive not mounted, using default this run (saved path kept): [" + TargetDir + "]");
            var unavailable = TargetDir;
            _targetDir = DefaultDir();      // SetTargetDir 의 SaveDir 를 피해 영구저장은 안 함
            // SetTargetDir is bypassed here, so the engine must be dropped by hand.
            _engine = null;
            OnPropertyChanged(nameof(TargetDir));
            MessageBox.Show("저장 폴더의 드라이브에 접근할 수 없어 이번에는 기본 폴더에 저장합니다.\n(" + unavailable + ")\n드라이브를 연결한 뒤 다시 시작하면 원래 폴더에 저장됩니다.",
                "저장 폴더", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (!CanWriteDir(TargetDir))
        {
            // 드라이브는 있지만 쓰기 권한이 없음(시스템 보호 루트 포함) → 기본 폴더로
            Log.Error("target dir not writable (permission), resetting to default: [" + TargetDir + "]");
            // The bad path is kept for the message before SetTargetDir replaces TargetDir.
            var bad = TargetDir;
            SetTargetDir(DefaultDir());
            MessageBox.Show("저장 폴더에 쓰기 권한이 없어 기본 폴더로 변경했습니다.\n(" + bad + ")\n시스템 폴더나 드라이브 최상위(C:\\)에는 저장할 수 없습니다.",
                "저장 폴더", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    protected override async Task TransferOneAsync(TransferItem item, IProgress<long> progress, CancellationToken ct)
    {
        var f = (DownloadItem)item;
        // Without a user the engine call is not attempted, and the message tells the user to
        // restart the download from the site.
        if (string.IsNullOrWhiteSpace(f.User))
            throw new InvalidOperationException("로그인 세션이 없습니다. 다온 사이트에서 다운로드를 다시 시작해 주세요.");
        // Runs on the thread pool; the saved path and the entry's DRM code are set on the item
        // only after success.
        f.LocalPath = await Task.Run(() => Engine.DownloadAsync(f.Source!, f.User, f.UserPass, f.FpVersion, f.Host, progress, ct), ct);
        item.DrmCode = f.Source?.DrmCode;
    }
    /// <summary>
    /// Reports the block with the item's credentials, tagged as a download.
    /// </summary>
    protected override async Task OnBlockedAsync(TransferItem item, BtfsBlockedException ex)
    {
        var f = (DownloadItem)item;
        await BlockReportClient.ReportAsync(f.Host, f.User, f.UserPass, ex, "down");
    }
    protected override string ResumeLabel => "이어받기";
    protected override string CancelDetail => "사용자가 중단했습니다. 다시 시작하면 이어받습니다.";
    protected override string SummaryVerb => "받음";
    public override string AutoStartLabel => "추가시 바로 시작";
    /// <summary>
    /// Arms are tried in order: cancellation, then any message with "expired" or "empty" whatever
    /// its type, then network errors, then permission errors, then the raw message.
    /// </summary>
    protected override string ClassifyError(Exception ex) => ex switch
    {
        OperationCanceledException => "중단됨",
        _ when ex.Message.Contains("expired") || ex.Message.Contains("empty")
            => "다운로드 정보가 만료되었습니다. 사이트에서 다시 받아주세요.",
        HttpRequestException or System.Net.Sockets.SocketException => DownloadEngine.TransferReason(ex),
        UnauthorizedAccessException => "저장 폴더에 쓸 권한이 없습니다. 다른 폴더를 선택하세요.",
        _ => ex.Message
    };
}
