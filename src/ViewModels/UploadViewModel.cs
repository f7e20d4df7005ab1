/*
 * Runs the upload tab. It loads the post a session uploads to, queues local files for it, and
 * sends each queued file through the base class's transfer loop via TransferOneAsync. AppendAsync
 * sets the current add target and may first fill the queue from files the server has reserved,
 * found by name and size in remembered folders. AddFiles is the single path that builds UploadItem
 * entries, drops duplicates and records folders for later searches. With no session, the target
 * label shows demo text and transfers only simulate progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using GardaVio.Core;

namespace GardaVio.ViewModels;

/// <summary>
/// 올리기 탭. 대상 게시물에 파일을 추가해 한 개씩 업로드한다.
/// </summary>
public sealed class UploadViewModel : TransferViewModelBase
{
    private readonly DownloadSession? _session;        // null(데모)이면 시뮬레이션
    /// <summary>
    /// When this is null or not Enabled, UploadGate lets every file through with an empty filtering
    /// key and no CP info.
    /// </summary>
    private readonly BtfsService? _btfs;
    /// <summary>
    /// One client shared by intent fetch and consume, drm mode, token, upload, finalize and
    /// thumbnail posts.
    /// </summary>
    private readonly HttpTransport _http = new(null);
    /// <summary>
    /// Holds the Idx of each target fetched; the second distinct Idx turns _multiPost on, and
    /// nothing turns it off again.
    /// </summary>
    private readonly HashSet<string> _postKeys = new();
    /// <summary>
    /// Post that newly added files attach to; each successful AppendAsync replaces it, while items
    /// already queued keep the target they were created with.
    /// </summary>
    private UploadTarget? _target;
    /// <summary>
    /// Set by OnItemStarting and cleared by OnRunFinished.
    /// </summary>
    private UploadTarget? _activeTarget;       // 현재 전송 중인 파일의 대상
    private int[] _magicPds = Array.Empty<int>();  // 특수 PD 목록(업로드 DRM 검사 생략)
    /// <summary>
    /// _drmFetched lets EnsureDrmModeAsync ask the server only once per view model; _multiPost
    /// drives item tags and AddTargetLabel.
    /// </summary>
    private bool _multiPost, _drmFetched;
    /// <summary>
    /// Upload mode from the server, passed to UploadBlocked when judging a gate result.
    /// </summary>
    private int _upMode;
    private readonly ICommand _addFiles, _removeSelected, _removeCompleted;

    // mkv를 mp4로 변환해 올리고 자막 파일도 함께 추가(기본 꺼짐) / 대상이 정해지면 파일 선택 창을 자동으로 연다(기본 켜짐).
    public bool ConvertMkv
    {
        get => _convertMkv;
        // The setter persists the choice, so the field initializer below restores it when the view
        // model is next created.
        set { _convertMkv = value; OnPropertyChanged(nameof(ConvertMkv)); SaveFlag("ConvertMkv", value); }
    }
    public bool AutoAddFiles
    {
        get => _autoAddFiles;
        set { _autoAddFiles = value; OnPropertyChanged(nameof(AutoAddFiles)); SaveFlag("AutoAddFiles", value); }
    }

    /// <summary>
    /// Read from saved settings at construction; false and true are the defaults when nothing was
    /// saved.
    /// </summary>
    private bool _convertMkv = LoadFlag("ConvertMkv", false);
    private bool _autoAddFiles = LoadFlag("AutoAddFiles", true);

    /// <summary>최근 폴더 MRU 상한.</summary>
    private const int FolderMruMax = 20;

    /// <summary>
    /// A null session puts the tab in demo mode; btfs may be null on its own, which only turns the
    /// gate off. The remove-completed command is enabled only while some item has the status 완료.
    /// </summary>
    public UploadViewModel(DownloadSession? session = null, BtfsService? btfs = null)
    {
        _session = session;
        _btfs = btfs;
        _addFiles = new RelayCommand(_ => AddFilesDialog());
        _removeSelected = new RelayCommand(RemoveSelected);
        _removeCompleted = new RelayCommand(_ => RemoveCompleted(),
            _ => Files.Any(f => f.Status is "완료"));
        Summary = "올림 0/0";
    }

    public override bool IsUpload => true;

    // 접두와 제목을 따로 내보내 제목만 강조할 수 있게 한다.
    public string TargetPrefix { get; private set; } = "업로드 대상: ";
    /// <summary>
    /// Placeholder shown until AppendAsync loads a target.
    /// </summary>
    public string TargetTitle { get; private set; } = "(불러오는 중...)";

    public override string TargetLabel => TargetPrefix + TargetTitle;

    /// <summary>
    /// Also raises TargetLabel, since it is computed from the two parts and has no setter of its
    /// own.
    /// </summary>
    private void SetTargetLabel(string prefix, string title)
    {
        (TargetPrefix, TargetTitle) = (prefix, title);
        OnPropertyChanged(nameof(TargetPrefix));
        OnPropertyChanged(nameof(TargetTitle));
        OnPropertyChanged(nameof(TargetLabel));
    }

    /// <summary>현재 추가 대상의 제목을 라벨에 보인다(대상이 없으면 불러오는 중).</summary>
    private void ShowAddTarget()
    {
        if (_target == null)
        {
            SetTargetLabel("업로드 대상: ", "(불러오는 중...)");
            return;
        }
        // Empty prefix means the label shows only the post title once a target is known.
        SetTargetLabel("", _target.Title);
    }

    // --- 여러 대상일 때의 추가 대상 ---
    public string AddTargetLabel => _multiPost && _target != null ? _target.Title : "";
    private void RaiseAddTarget() => OnPropertyChanged(nameof(AddTargetLabel));

    // --- 명령 & 문구 (TransferViewModelBase 추상 구현) ---
    public override ICommand AddFilesCommand => _addFiles;
    public override ICommand RemoveSelectedCommand => _removeSelected;
    public override ICommand RemoveCompletedCommand => _removeCompleted;
    protected override string RunningText => "파일을 업로드중입니다...";
    protected override string DoneText => "업로드 완료";
    protected override string ResumeLabel => "이어올리기";
    protected override string CancelDetail => "사용자가 중단했습니다. 다시 시작하면 이어서 올립니다.";
    protected override string SummaryVerb => "올림";
    public override string AutoStartLabel => "추가시 바로 시작";
    /// <summary>
    /// Falls back to a fixed host in demo mode.
    /// </summary>
    protected override string LogHost => _session?.Host ?? "www.webhard.example";
    protected override string? LogUser => _session?.User;

    public override async Task LoadAsync()
    {
        if (_session == null)
        {
            SetTargetLabel("업로드 대상: ", "(데모 모드 — 파일을 추가해 화면을 확인하세요)");
            StatusText = "파일을 추가하세요";
            return;
        }
        // A real session goes through the same path used for adding further targets later.
        await AppendAsync(_session);
    }

    /// <summary>
    /// Can be called again with another session; each success replaces _target, so files added
    /// afterwards go to the newest post. _target is assigned only after the fetch returns, so a
    /// failed fetch keeps the previous target.
    /// </summary>
    public override async Task AppendAsync(DownloadSession session)
    {
        try
        {
            var target = await new ManifestClient(null).FetchUploadTargetAsync(session.Host, session.User, session.JobId);
            _target = target;
            // HashSet.Add is false for a repeated Idx: loading A then B gives Count 2 and sets
            // multi-post, while loading A twice leaves it off.
            if (_postKeys.Add(_target.Idx) && _postKeys.Count > 1)
            {
                _multiPost = true;
                // Items already in the queue get their target tag shown as well, not only new
                // ones.
                RefreshTags();
            }
            RaiseAddTarget();
            // During a run the label shows the active item's target, set in OnItemStarting;
            // OnRunFinished restores the add target.
            if (!IsRunning) ShowAddTarget();
            StatusText = "파일을 추가하세요";
            Log.Info($"upload target: pi={_target.Pi} mi={_target.Mi} idx={_target.Idx} fsid={_target.Fsid} title={_target.Title}");

            // 예약된 업로드 파일을 먼저 채우고, 채운 게 없으면 파일 선택 창을 연다.
            if (!await TryPrefillFromIntentAsync(session, _target))
                MaybeAutoOpenPicker();
        }
        catch (Exception ex)
        {
            Log.Error("upload target fetch failed: user=" + session.User + " job=" + session.JobId, ex);
            SetTargetLabel("업로드 대상: ", "(불러오기 실패)");
            // The error text comes from the base class classification of the exception.
            StatusText = ClassifyError(ex);
        }
    }

    private void RefreshTags()
    {
        foreach (var u in Files.OfType<UploadItem>()) u.ShowTarget = _multiPost;
    }

    private void AddFilesDialog()
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = "업로드할 파일 선택" };
        // ShowDialog returns a nullable bool; only true, not false or null, adds the chosen files.
        if (dlg.ShowDialog() == true) AddFiles(dlg.FileNames);
    }

    /// <summary>
    /// Opens the picker only when AutoAddFiles is on. It is queued at Background priority on the UI
    /// dispatcher, so it runs after pending work such as the label updates; with no application
    /// dispatcher it opens directly.
    /// </summary>
    private void MaybeAutoOpenPicker()
    {
        if (!AutoAddFiles) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) AddFilesDialog();
        else dispatcher.BeginInvoke(AddFilesDialog, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>파일들을 큐에 추가한다(폴더는 건너뛴다). 자동 시작이 켜져 있으면 바로 시작한다.</summary>
    public void AddFiles(IEnumerable<string> paths) => AddFiles(paths, autoStart: true);

    /// <param name="autoStart">false면 추가 후 자동 시작하지 않는다.</param>
    /// <returns>추가된 항목 수.</returns>
    public int AddFiles(IEnumerable<string> paths, bool autoStart)
    {
        // Seeded with the keys of everything already queued, so a file added again, or twice in
        // one call, is queued once; added counts only new items.
        var existing = new HashSet<string>(Files.Select(f => f.DedupKey));
        int added = 0;
        string? lastFolder = null;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // 최근 폴더 MRU에 적재
        foreach (var path in paths)
        {
            try
            {
                // Folders and missing paths are skipped silently; any exception for one path is
                // logged and the loop moves on to the next.
                if (Directory.Exists(path)) continue;
                var fi = new FileInfo(path);
                if (!fi.Exists) continue;
                // Ends as the folder of the last existing file in input order, even if that file
                // was a duplicate.
                lastFolder = fi.DirectoryName;
                if (lastFolder != null) folders.Add(lastFolder);
                var item = new UploadItem
                {
                    Name = fi.Name, Size = fi.Length, SourcePath = fi.FullName, LocalPath = fi.FullName,
                    Target = _target, ShowTarget = _multiPost,
                };
                // The item takes the current _target; a later AppendAsync does not retarget it.
                if (existing.Add(item.DedupKey)) { Files.Add(item); added++; }
                // mkv 변환이 켜져 있으면 같은 이름의 자막 파일도 함께 올린다.
                if (_convertMkv && path.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
                {
                    // Subtitles next to an mkv are queued only while ConvertMkv is on, and they
                    // pass through the same duplicate check.
                    foreach (var sub in MediaConvert.FindSubtitles(fi.FullName))
                    {
                        var si = new FileInfo(sub);
                        var subItem = new UploadItem
                        {
                            Name = si.Name, Size = si.Length, SourcePath = si.FullName, LocalPath = si.FullName,
                            Target = _target, ShowTarget = _multiPost,
                        };
                        if (existing.Add(subItem.DedupKey)) { Files.Add(subItem); added++; }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("add file failed: " + path, ex);
            }
        }
        // Saved even when nothing new was queued; CandidateFolders searches this folder first.
        if (lastFolder != null) SaveStr("LastUploadFolder", lastFolder);
        // MruAdd returns at once when the set is empty.
        MruAdd(folders);
        if (added > 0)
        {
            if (!IsRunning) StatusText = "대기 중";
            QueueChanged();
            // StartAsync is not awaited, so AddFiles returns while the run goes on. The prefill
            // passes autoStart false and decides on starting by itself.
            if (autoStart && AutoStart && !IsRunning) StartAsync();
        }
        return added;
    }

    // ------------------------------------------------------------------
    // 예약된 업로드 파일 자동 채우기
    // ------------------------------------------------------------------

    /// <summary>
    /// 서버에 예약된 업로드 파일(이름·크기)을 원본 경로나 최근 폴더에서 찾아 큐에 넣는다. 못 찾은 파일이
    /// 있으면 그 폴더의 파일 하나를 고르게 한다. 동영상은 자막 파일도 함께 넣는다. 추가된 게 있으면 true.
    /// </summary>
    private async Task<bool> TryPrefillFromIntentAsync(DownloadSession session, UploadTarget target)
    {
        List<IntentFile> intents;
        // Any failure here counts as nothing reserved, and the caller then falls back to the file
        // picker.
        try { intents = await _http.FetchUploadIntentAsync(session.Host, session.User, session.Cred, target.Pi, target.Mi, target.Idx); }
        catch { return false; }
        if (intents.Count == 0) return false;

        // Built once and used for every reserved file in the loop below.
        var searchList = SearchFolders(CandidateFolders()); // 이름으로 찾을 폴더 목록
        var resolved = new List<string>();          // 찾은 원본 경로
        var unmatched = new List<IntentFile>();     // 폴더에서 못 찾은 예약 파일
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // 같은 이름+크기가 여러 폴더에서 나온 경로
        // Stays true only if every match was confirmed by size; a single name-only match makes the
        // user start by hand.
        bool autoStart = true;

        foreach (var it in intents)
        {
            // 1순위: 예약에 적힌 원본 경로 — 이름·크기가 같을 때만.
            if (!string.IsNullOrEmpty(it.Path))
            {
                try
                {
                    // The recorded path is used only if its file name equals Name ignoring case,
                    // Size is positive, and the file on disk has exactly that length. For example,
                    // a reserved Size of 1000 with 999 bytes on disk falls through to the folder
                    // search.
                    if (string.Equals(Path.GetFileName(it.Path), it.Name, StringComparison.OrdinalIgnoreCase)
                        && it.Size > 0 && File.Exists(it.Path) && new FileInfo(it.Path).Length == it.Size)
                    { resolved.Add(it.Path); continue; }
                }
                catch { /* 경로 무효 — 폴더 검색으로 */ }
            }

            var (path, viaFolder, multi) = ResolveOne(it.Name, it.Size, searchList);
            if (path != null)
            {
                resolved.Add(path);
                if (!viaFolder) autoStart = false;   // 크기 없이 이름만으로 찾음 — 자동 시작하지 않는다
                if (multi) ambiguous.Add(path);
            }
            else unmatched.Add(it);
        }

        // 못 찾은 예약 파일이 있으면 그 폴더의 파일 하나를 고르게 해 그 폴더에서 다시 찾는다.
        if (unmatched.Count > 0 && AutoAddFiles)
        {
            // Asked once, however many files are missing, and only when AutoAddFiles is on. Only
            // the chosen file's folder is searched, without its parent or subfolders.
            var folder = AskFolderViaFile($"예약된 파일 {unmatched.Count}개가 있는 폴더에서 아무 파일이나 선택하세요");
            if (folder != null)
            {
                var still = new List<IntentFile>();
                foreach (var it in unmatched)
                {
                    var (path, viaFolder, multi) = ResolveOne(it.Name, it.Size, new[] { folder });
                    if (path != null)
                    {
                        resolved.Add(path);
                        if (!viaFolder) autoStart = false;
                        if (multi) ambiguous.Add(path);
                    }
                    else still.Add(it);
                }
                // Files still missing stay in unmatched, which later blocks the automatic start.
                unmatched = still;
            }
        }

        // 동영상 옆의 자막 파일도 함께 넣는다.
        var toAdd = new List<string>(resolved);
        // Unlike AddFiles, subtitles are gathered here for every video extension whether or not
        // ConvertMkv is on. The ignore-case check skips any path already in toAdd, including
        // resolved files.
        foreach (var p in resolved)
        {
            if (!IsVideo(p)) continue;
            foreach (var sub in MediaConvert.FindSubtitles(p))
                if (!toAdd.Contains(sub, StringComparer.OrdinalIgnoreCase)) toAdd.Add(sub);
        }

        // autoStart false keeps AddFiles from starting; n counts only items new to the queue, so
        // reserved files that are already queued give 0.
        int n = toAdd.Count > 0 ? AddFiles(toAdd, autoStart: false) : 0;
        Log.Info($"intent prefill: reserved={intents.Count} resolved={resolved.Count} dup={ambiguous.Count} missing={unmatched.Count} added={n} folders={searchList.Count}");
        // With nothing newly queued, the reservation is not consumed and the caller may open the
        // picker.
        if (n == 0) return false;

        // The set's ignore-case comparer matches items by SourcePath against resolved paths that
        // had equal hits in several folders.
        if (ambiguous.Count > 0)
            foreach (var f in Files)
                if (f is UploadItem u && ambiguous.Contains(u.SourcePath))
                { u.IsAmbiguous = true; u.StatusDetail = "같은 이름+크기 파일이 여러 폴더에서 발견됨 - 올바른 파일인지 확인하세요"; }

        // Marks the reservation as used once files are queued, even if some were unmatched; this
        // call is not awaited.
        _http.ConsumeUploadIntentAsync(session.Host, session.User, session.Cred, target.Pi, target.Mi, target.Idx);
        // Starts only when every reserved file was found, all by size, the AutoStart option is on
        // and no run is going.
        if (autoStart && unmatched.Count == 0 && AutoStart && !IsRunning)
        {
            StatusText = ambiguous.Count > 0
                ? $"예약 {n}개 추가 ({ambiguous.Count}개 중복 - 노란색). 전송을 시작합니다."
                : $"예약 {n}개 추가. 전송을 시작합니다.";
            StartAsync();
        }
        else
        {
            StatusText = unmatched.Count > 0
                ? $"예약 {n}개 추가 ({unmatched.Count}개 미발견 - 직접 추가). 검토 후 시작하세요."
                : $"예약 {n}개 추가. 검토 후 시작하세요.";
        }
        // true tells AppendAsync not to open the file picker.
        return true;
    }

    /// <summary>폴더들에서 파일을 이름으로 찾는다. 크기가 있으면 크기도 같아야 하고(viaFolder=true), 같은
    /// 이름+크기가 서로 다른 폴더에서 나오면 multi=true. 크기가 없으면 이름만으로 찾되, 서로 다른 파일이
    /// 둘 이상이면 못 찾은 것으로 본다. path==null이면 못 찾음.</summary>
    private static (string? path, bool viaFolder, bool multi) ResolveOne(string filename, long size,
                                                                        IReadOnlyList<string> folders)
    {
        // hit and hitFolder keep the first size-confirmed match; nameHit keeps the first name-only
        // match.
        string? hit = null, hitFolder = null, nameHit = null;
        bool multi = false;
        // 폴더 안의 파일 이름만 받는다(경로 구분자·상위 폴더·절대 경로는 못 찾은 것으로 본다).
        if (string.IsNullOrEmpty(filename) || filename == "." || filename == ".."
            || !string.Equals(Path.GetFileName(filename), filename, StringComparison.Ordinal)
            || filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return (null, false, false);
        // Folders are tried in list order, so the first size match wins, and its folder is the one
        // the caller searched with highest priority.
        foreach (var folder in folders)
        {
            try
            {
                var p = Path.Combine(folder, filename);
                if (!File.Exists(p)) continue;
                // Example: folders A and B both hold x.mp4 of 500 bytes. With size 500 the result
                // is A's path with multi true; if only A held it, multi would be false.
                if (size > 0)
                {
                    if (new FileInfo(p).Length != size) continue;
                    if (hit == null) { hit = p; hitFolder = folder; }
                    else if (!string.Equals(hitFolder, folder, StringComparison.OrdinalIgnoreCase)) multi = true;
                    continue;
                }
                // 크기 미지정 — 이름만으로 찾는다.
                if (nameHit != null && !string.Equals(nameHit, p, StringComparison.OrdinalIgnoreCase)) return (null, false, false);
                nameHit = p;
            }
            catch { /* ignore */ }
        }
        // A size match outranks a name-only hit. When size is positive nameHit is never set, so a
        // failed size search returns null.
        return hit != null ? (hit, true, multi) : (nameHit, false, false);
    }

    /// <summary>예약 파일을 찾을 기준 폴더(우선순위 순): 마지막 업로드 폴더 → 다운로드 경로 →
    /// 사용자 Downloads → 최근 폴더 MRU. 없는 폴더와 중복은 뺀다.</summary>
    private static IReadOnlyList<string> CandidateFolders()
    {
        // Existence is checked as folders are added, so saved folders that were since removed drop
        // out; the order of the add calls sets the search priority.
        var list = new List<string>();
        void add(string? d) { if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !list.Contains(d, StringComparer.OrdinalIgnoreCase)) list.Add(d); }
        add(LoadStr("LastUploadFolder", ""));
        add(LoadStr("DownloadPath", ""));
        // A failure to read the profile folder just skips the Downloads entry.
        try { add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")); } catch { }
        foreach (var d in LoadMru()) add(d);
        return list;
    }

    /// <summary>이름으로 예약 파일을 찾을 폴더 목록: 각 기준 폴더와 그 상위 폴더, 바로 아래 하위 폴더.</summary>
    private static IReadOnlyList<string> SearchFolders(IReadOnlyList<string> candidates)
    {
        // Order is each candidate, then its parent, then its direct subfolders, before moving to
        // the next candidate; a folder reached twice keeps its first place. For example, C:\a\b
        // gives C:\a\b, then C:\a, then each child of C:\a\b.
        var list = new List<string>();
        void add(string? d) { if (!string.IsNullOrEmpty(d) && !list.Contains(d, StringComparer.OrdinalIgnoreCase) && Directory.Exists(d)) list.Add(d); }
        foreach (var c in candidates)
        {
            add(c);
            // For a drive root GetDirectoryName returns null, which add ignores.
            try { add(Path.GetDirectoryName(c)); } catch { /* ignore */ }   // 상위 폴더
            try { foreach (var d in Directory.EnumerateDirectories(c)) add(d); } catch { /* 접근 불가 — 건너뜀 */ }
        }
        return list;
    }

    /// <summary>최근 폴더 MRU(최대 FolderMruMax개, '|' 구분).</summary>
    private static IEnumerable<string> LoadMru() =>
        LoadStr("UploadFolderMRU", "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>추가한 파일의 폴더를 최근 폴더 MRU 앞쪽에 기억한다.</summary>
    private static void MruAdd(IEnumerable<string?> newDirs)
    {
        // New folders come first, in the order the sequence yields them, with empties and
        // case-insensitive duplicates removed.
        var ordered = newDirs.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (ordered.Count == 0) return;
        // Saved entries follow in their saved order, skipping ones already listed, until
        // FolderMruMax is reached. For example, 3 new folders and 20 saved ones keep the 3 plus
        // the first 17 saved ones not among them.
        foreach (var old in LoadMru())
            if (!ordered.Contains(old, StringComparer.OrdinalIgnoreCase) && ordered.Count < FolderMruMax)
                ordered.Add(old);
        // Take also caps the list when more than FolderMruMax new folders were passed in.
        SaveStr("UploadFolderMRU", string.Join("|", ordered.Take(FolderMruMax)));
    }

    /// <summary>파일 하나를 고르게 해 그 파일이 있는 폴더를 돌려준다(취소면 null).</summary>
    private static string? AskFolderViaFile(string title)
    {
        var dlg = new OpenFileDialog { Multiselect = false, Title = title, CheckFileExists = true };
        string last = LoadStr("LastUploadFolder", "");
        // Starts in the last upload folder when it still exists; otherwise the dialog uses its own
        // default.
        if (last.Length > 0 && Directory.Exists(last)) dlg.InitialDirectory = last;
        if (dlg.ShowDialog() != true) return null;
        // Only the folder is returned; the chosen file itself is not queued.
        return Path.GetDirectoryName(dlg.FileName);
    }

    private void RemoveSelected(object? param)
    {
        // param is the view's list of selected items; anything else is ignored.
        if (param is not System.Collections.IList list) return;
        // Items with status 전송중 are never removed, so the active transfer stays; the selection is
        // copied before any removal.
        foreach (var f in list.Cast<TransferItem>().Where(f => f.Status != "전송중").ToList())
            Files.Remove(f);
        QueueChanged();
    }

    private void RemoveCompleted()
    {
        // Matches are copied first so Files is not changed while it is being enumerated.
        foreach (var f in Files.Where(f => f.Status == "완료").ToList())
            Files.Remove(f);
        QueueChanged();
    }

    protected override async Task TransferOneAsync(TransferItem item, IProgress<long> progress, CancellationToken ct)
    {
        // The cast assumes every item handed to this view model is an UploadItem.
        var u = (UploadItem)item;
        var t = u.Target;
        if (_session == null)
        {
            await SimulateAsync(u, progress, ct);
            return;
        }
        // In real mode an item queued before any target loaded has no target and fails here.
        if (t == null) throw new InvalidOperationException("업로드 대상을 불러오지 못했습니다: " + u.Name);
        string user = _session.User;
        string pass = _session.Cred;
        // filterKey and cp stay empty and null until the gate runs; the cancel path finalizes with
        // whatever they hold at that point.
        string filterKey = "";
        UploadCpInfo? cp = null;
        string? convTemp = null;
        Task<(List<MediaConvert.FrameShot> shots, string meta)>? thumbTask = null;
        // Set once thumbTask has been awaited on the success path; otherwise the finally block
        // hands the task to DiscardThumbsAsync.
        bool thumbHandled = false;
        try
        {
            try
            {
                // mkv → mp4 변환(실패하면 원본을 그대로 올린다).
                if (ConvertMkv && u.SourcePath!.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        u.Status = "변환준비";
                        u.StatusDetail = "변환 도구 내려받는 중";
                        // Tool download progress shows as 0 to 100 percent; any failure other than
                        // cancellation is only logged, and ShouldRemux then decides.
                        await MediaConvert.EnsureAsync(new Progress<double>(r => u.Percent = r * 100), ct);
                        u.StatusDetail = "";
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { Log.Error("ffmpeg 준비 실패, 원본 업로드", ex); }

                    if (MediaConvert.ShouldRemux(u.SourcePath))
                    {
                        string origName = u.Name;
                        try
                        {
                            u.Status = "변환중";
                            u.IsBusy = true;
                            // On success the item points at the temporary mp4, and its name, size
                            // and hashes are reset so the hashing, token and finalize steps use
                            // the new file.
                            convTemp = await MediaConvert.RemuxToMp4Async(u.SourcePath, ct);
                            u.SourcePath = convTemp;
                            u.LocalPath = convTemp;
                            u.Name = Path.ChangeExtension(origName, ".mp4");
                            u.Size = new FileInfo(convTemp).Length;
                            u.Md5Sum = "";
                            u.Hash1m = "";
                            Log.Info($"mkv->mp4 remuxed: {origName} -> {u.Name} ({u.Size}B)");
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Log.Error("mkv->mp4 변환 실패, 원본 업로드: " + origName, ex);
                            // With convTemp null, no temporary file is deleted later.
                            convTemp = null;
                        }
                    }
                }

                u.Status = "검사중";
                u.IsBusy = true;
                u.Percent = 0;
                var fi = new FileInfo(u.SourcePath!);
                // A missing or zero-length source stops this item with an error.
                if (!fi.Exists || fi.Length == 0)
                    throw new InvalidOperationException("파일이 비어 있거나 아직 만들어지는 중입니다: " + u.Name);
                // The size recorded when the file was queued is refreshed to the current length,
                // which the token request and the post-upload check then use.
                if (fi.Length != u.Size)
                {
                    Log.Info($"source size changed since queued: {u.Name} {u.Size} -> {fi.Length}");
                    u.Size = fi.Length;
                }
                // Hashing runs on a worker thread and honours the cancellation token.
                var (md5, hash1m) = await Task.Run(() => UploadHash.Compute(u.SourcePath!, ct), ct);
                if (md5 == "d41d8cd98f00b204e9800998ecf8427e")   // 빈 내용의 해시
                    throw new InvalidOperationException("파일을 읽지 못했습니다(0바이트로 읽힘): " + u.Name);
                u.Md5Sum = md5;
                u.Hash1m = hash1m;

                // Fetches the mode only once; if that fetch throws, _drmFetched stays false, so
                // the next item tries again. The gate then runs on a worker thread.
                await EnsureDrmModeAsync(ct);
                (filterKey, cp) = await Task.Run(() => UploadGate(u, t, user), ct);

                // Uses the item's own target t, not _target, so items queued for earlier posts
                // still go to those posts.
                var tok = await _http.RequestUploadTokenAsync(t.Host, user, pass, t.Pi, t.Mi, t.Idx, t.Fsid, u.Name, u.Size, ct);
                // Only Id 0 with a URL counts as accepted; otherwise the server message, or the
                // code when the message is empty, becomes the error.
                if (tok.Id != 0 || string.IsNullOrEmpty(tok.Url))
                    throw new InvalidOperationException(string.IsNullOrEmpty(tok.Msg) ? $"업로드가 거부되었습니다(코드 {tok.Id})" : tok.Msg);
                // Thumbnail extraction runs alongside the upload with CancellationToken.None, so
                // cancelling the upload does not stop it; the finally block cleans up after it if
                // the upload fails.
                if (tok.ThumbsN > 0 && IsVideo(u.Name))
                    thumbTask = BuildThumbsAsync(u.SourcePath!, u.Name, u.Size, tok.ThumbsN, CancellationToken.None);

                u.Status = "전송중";
                u.IsBusy = false;
                u.Percent = 0;
                await Task.Run(() => _http.UploadAsync(tok.Url, tok.UpsizeUrl, u.SourcePath!, progress, ct), ct);
                // Reading the length again detects a file still being written: queued at 1,000
                // bytes and 1,200 after the upload fails the item.
                long after = new FileInfo(u.SourcePath!).Length;
                if (after != u.Size)
                    throw new InvalidOperationException($"업로드 중 원본 파일이 바뀌었습니다({u.Size} -> {after}B). 파일이 완성된 뒤 다시 올려 주세요: {u.Name}");

                // Registers the upload with both hashes, the gate's filtering key and CP info.
                var fin = await _http.FinalizeUploadAsync(t.Host, user, pass, t.Pi, t.Mi, t.Idx, t.Fsid, u.Name, u.Md5Sum, u.Hash1m, u.Size, filterKey, cp, ct);
                if (fin.Id != 0)
                    throw new InvalidOperationException(string.IsNullOrEmpty(fin.Msg) ? $"등록에 실패했습니다(코드 {fin.Id})" : fin.Msg);
                Log.Info($"upload done: {u.Name} -> {t.Pi}/{t.Idx} af={fin.Afindex} ci={fin.Cindex} size={u.Size}");

                if (thumbTask != null)
                {
                    List<MediaConvert.FrameShot>? shots = null;
                    string? meta = null;
                    try { (shots, meta) = await thumbTask; }
                    catch (Exception ex) { Log.Error("thumbs extract failed: " + u.Name, ex); }
                    thumbHandled = true;
                    // The temporary mp4 is deleted only after thumbnail extraction finished,
                    // because BuildThumbsAsync reads the same path.
                    if (convTemp != null) { try { File.Delete(convTemp); } catch { } }
                    // Thumbnails are posted only when extraction produced shots and meta and
                    // finalize returned a positive af and thumb count; the post runs in the
                    // background without being awaited.
                    if (shots != null && shots.Count > 0 && meta != null && fin.ThumbsN > 0 && fin.Afindex > 0)
                    {
                        // 서버가 받는 수를 넘는 장면은 버린다.
                        if (shots.Count > fin.ThumbsN)
                        {
                            // Example: 8 shots with fin.ThumbsN of 5 deletes the last 3 files and
                            // keeps the first 5.
                            foreach (var s in shots.Skip(fin.ThumbsN)) { try { File.Delete(s.Path); } catch { } }
                            shots = shots.Take(fin.ThumbsN).ToList();
                        }
                        // 임시 파일 정리는 PostThumbsWithRetryAsync가 맡는다.
                        PostThumbsWithRetryAsync(t.Host, user, pass, t.Pi, t.Mi, t.Idx, fin.Afindex, shots, meta);
                    }
                    else
                    {
                        // Only a non-positive af is logged as an error; every other skip reason
                        // silently deletes the shots.
                        if (shots != null && shots.Count > 0 && fin.ThumbsN > 0 && fin.Afindex <= 0)
                            Log.Error($"thumbs skipped: finalize returned af={fin.Afindex} (thumbs_n={fin.ThumbsN}) for {u.Name}", null);
                        foreach (var s in shots ?? Enumerable.Empty<MediaConvert.FrameShot>()) { try { File.Delete(s.Path); } catch { } }
                    }
                }
                else if (convTemp != null)
                {
                    // No thumbnails were requested, so the temporary mp4 can go at once.
                    try { File.Delete(convTemp); } catch { }
                }
            }
            catch (OperationCanceledException)
            {
                // 중단 시에도 지금까지 올린 만큼 등록해 두어 이어올리기가 가능하게 한다.
                try
                {
                    // CancellationToken.None lets this finalize run after cancellation; hashes,
                    // key and CP info are whatever had been reached, and they are empty if
                    // cancellation came before hashing or the gate.
                    await _http.FinalizeUploadAsync(t.Host, user, pass, t.Pi, t.Mi, t.Idx, t.Fsid, u.Name, u.Md5Sum, u.Hash1m, u.Size, filterKey, cp, CancellationToken.None);
                }
                catch (Exception ex) { Log.Error("STOP finalize failed: " + u.Name, ex); }
                // Rethrowing lets the base loop treat the item as cancelled.
                throw;
            }
        }
        finally
        {
            // Clears the busy flag whatever the outcome, including the checks that throw while it
            // is set.
            u.IsBusy = false;
            // Covers every path where the upload failed or was cancelled after thumbnail work
            // began, so its temporary files are still removed.
            if (!thumbHandled && thumbTask != null) DiscardThumbsAsync(thumbTask);
        }
    }

    /// <summary>썸네일을 만들 동영상 확장자(소문자, 마침표 포함).</summary>
    private static readonly string[] _videoExt = { ".mp4", ".mkv", ".avi", ".wmv", ".asf", ".mov", ".ts", ".m2ts",
                                                   ".tp", ".flv", ".webm", ".mpg", ".mpeg", ".vob" };

    /// <summary>해당 경로가 동영상인지 확장자로 판별한다.</summary>
    private static bool IsVideo(string name) =>
        _videoExt.Contains(Path.GetExtension(name).ToLowerInvariant());  // Path.GetExtension은 마침표 포함

    /// <summary>토큰이 요구한 수(n)만큼 장면을 뽑고 메타(JSON)를 만든다. 변환 도구를 쓸 수 없으면 빈 결과.</summary>
    private static async Task<(List<MediaConvert.FrameShot> shots, string meta)> BuildThumbsAsync(
        string sourcePath, string name, long filesize, int n, CancellationToken ct)
    {
        // The tool is fetched only when it is not already available; if that fails, the empty
        // result makes the caller skip thumbnails.
        if (!MediaConvert.Available && !await MediaConvert.EnsureAsync(null, ct))
            return (new List<MediaConvert.FrameShot>(), "");
        var info = MediaConvert.Inspect(sourcePath);
        var shots = await MediaConvert.ExtractFramesAsync(sourcePath, n, info, ct);
        // No shots means empty meta, which the caller treats as nothing to post.
        if (shots.Count == 0) return (shots, "");
        // fileext comes from the item's current name, so a remuxed "Movie.MKV" sends "mp4"; ctimes
        // lists each shot's time in shot order.
        var meta = System.Text.Json.JsonSerializer.Serialize(new
        {
            duration = info.Duration, width = info.Width, height = info.Height,
            vcodec = info.VCodec, acodec = info.ACodec,
            fileext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant(),
            filesize,
            ctimes = shots.Select(s => s.TimeSec).ToArray(),
        });
        return (shots, meta);
    }

    /// <summary>썸네일 작업 폐기 — 작업이 끝나면 만든 임시 파일을 지운다.</summary>
    private static async Task DiscardThumbsAsync(Task<(List<MediaConvert.FrameShot> shots, string meta)> task)
    {
        // Awaits the extraction to its end, then deletes each shot file, ignoring single delete
        // failures.
        try { foreach (var s in (await task).shots) try { File.Delete(s.Path); } catch { } }
        catch { /* 만들기 실패했으면 치울 것도 없음 */ }
    }

    /// <summary>썸네일 등록(POST). 실패하거나 0이 아닌 응답이면 30초·5분 뒤 다시 시도하고(2면 그만),
    /// 결과와 상관없이 임시 파일은 지운다.</summary>
    private async Task PostThumbsWithRetryAsync(string host, string user, string pass, string pi, string mi, string idx, long af,
                                                List<MediaConvert.FrameShot> shots, string meta)
    {
        // Three attempts: at once, 30 seconds later, then 5 minutes after that, so up to about
        // five and a half minutes in all.
        var delays = new[] { TimeSpan.Zero, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5) };
        try
        {
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                if (delays[attempt] > TimeSpan.Zero) await Task.Delay(delays[attempt]);
                try
                {
                    int id = await _http.PostThumbsAsync(host, user, pass, pi, mi, idx, af, shots, meta);
                    if (id == 0) { Log.Info($"thumbs posted: af={af} n={shots.Count}"); return; }
                    Log.Info($"thumbs post non-zero id={id} af={af} (attempt {attempt + 1})");
                    // Id 2 stops retrying at once; any other non-zero id, or an exception, moves
                    // on to the next delay.
                    if (id == 2) break;
                }
                catch (Exception ex) { Log.Error($"thumbs post failed af={af} (attempt {attempt + 1})", ex); }
            }
        }
        finally
        {
            // 결과와 상관없이 임시 파일은 치운다.
            foreach (var s in shots) try { File.Delete(s.Path); } catch { }
        }
    }

    /// <summary>실제 업로드 시작 전 1회 — 업로드 모드와 특수 PD 목록을 받는다.</summary>
    private async Task EnsureDrmModeAsync(CancellationToken ct)
    {
        // Demo mode and later calls return at once; only a successful fetch sets _drmFetched.
        if (_drmFetched || _session == null) return;
        var rec = await _http.RequestDrmModeAsync(_session.Host, _session.User, _session.Cred, ct);
        // A non-zero Id stops the current item, with the server message or a default text.
        if (rec.Id != 0) throw new InvalidOperationException(string.IsNullOrEmpty(rec.Msg) ? "업로드 권한 확인에 실패했습니다." : rec.Msg);
        _upMode = rec.UpMode;
        _magicPds = rec.MagicPds;
        _drmFetched = true;
        Log.Info($"upload drm mode: UP={_upMode} magicPds=[{string.Join(",", _magicPds)}]");
    }

    /// <summary>업로드 DRM 검사 → (필터링 키, CP 정보). 검사 꺼짐·특수 PD·ALL-PASS·미적용(-2000)은 통과시키고,
    /// 검사 오류나 차단이면 예외를 던진다.</summary>
    private (string key, UploadCpInfo? cp) UploadGate(UploadItem u, UploadTarget t, string user)
    {
        // The pattern is false both for null and for a disabled service.
        if (_btfs is not { Enabled: true }) return ("", null);      // 검사 꺼짐 — 제한 없음
        // An enabled service that failed to start blocks every upload, with its init error in the
        // message.
        if (!_btfs.Available) throw new InvalidOperationException("DRM 모듈 초기화 실패: " + _btfs.InitError);
        if (Btfs.IsSpecialPds(t.Mi, _magicPds))
        {
            Log.Info("upload btfs skip (special PDS mi=" + t.Mi + "): " + u.Name);
            return ("", null);   // 특수 PD — 검사하지 않는다
        }
        // Pass level "1" skips the check entirely.
        if (t.PassLevel == "1")
        {
            Log.Info("upload btfs skip (check_mureka ALL-PASS): " + u.Name);
            return ("", null);
        }
        // A non-numeric Idx is passed as 0.
        int idx = int.TryParse(t.Idx, out var i) ? i : 0;
        // The decision is disposed when this method returns, after its key and CP info have been
        // read.
        using var r = RunUploadCheck(u.SourcePath!, user, idx, t.Title);
        Log.Info($"btfs UploadFileCheck code={r.Code} kind={r.FirstFileKind} upMode={_upMode} pass={t.PassLevel} n={r.NumFiles} file={u.Name}");
        // -2000(미적용)은 허용한다.
        if (r.Code == -2000)
        {
            Log.Info($"upload btfs not-applicable (code -2000, kind={r.FirstFileKind}): {u.Name} -> allow");
            return ("", null);
        }
        // Any other error code stops the item; -2000 was already allowed above.
        if (r.IsError) throw new InvalidOperationException($"업로드 DRM 확인 실패(코드 {r.Code}): {u.Name}");
        // UploadBlocked returns an exception to throw, or null when the file may go; LocalPath is
        // set so the block handler knows which file it was.
        var blocked = r.UploadBlocked(_upMode, t.PassLevel, u.Name);
        if (blocked != null) { blocked.LocalPath = u.SourcePath; throw blocked; }
        var cp = r.UploadCp();
        if (cp != null) Log.Info($"upload CP: status={cp.Status} price={cp.Price} cid={cp.CpId} title={cp.Subject} file={u.Name}");
        // Both the key and CP info are later passed to finalize, including the finalize on
        // cancellation.
        return (r.FilteringKey, cp);
    }

    private BtfsDecision RunUploadCheck(string sourcePath, string user, int bbsIdx, string title) =>
        _btfs!.UploadCheck(sourcePath, user, bbsIdx, title);

    protected override async Task OnBlockedAsync(TransferItem item, BtfsBlockedException ex)
    {
        // Demo mode has no session to report with.
        if (_session == null) return;   // 데모
        await BlockReportClient.ReportAsync(_session.Host, _session.User, _session.Cred, ex, "up");
    }

    /// <summary>데모 전송 — 진행률만 25단계로 채운다.</summary>
    private static async Task SimulateAsync(TransferItem item, IProgress<long> progress, CancellationToken ct)
    {
        // Max with 1 keeps zero-byte items moving: size 1000 reports 40, 80 and so on up to 1000,
        // every 60 ms, about 1.5 seconds in all.
        long size = Math.Max(item.Size, 1);
        const int steps = 25;
        for (int i = 1; i <= steps; i++)
        {
            ct.ThrowIfCancellationRequested();
            await Task.Delay(60, ct);
            progress.Report(size * i / steps);
        }
        progress.Report(size);
    }

    // 전송 중에는 지금 올리는 파일의 대상을, 끝나면 다시 추가 대상을 보여준다.
    protected override void OnItemStarting(TransferItem item)
    {
        // An item that is not an UploadItem, or one without a target, leaves the label unchanged.
        _activeTarget = (item as UploadItem)?.Target;
        if (_activeTarget != null) SetTargetLabel("", _activeTarget.Title);
        StatusText = "파일을 업로드중입니다...";
    }

    protected override void OnRunFinished()
    {
        _activeTarget = null;
        // Returns the label to the post that new files will be added to.
        if (_target != null) ShowAddTarget();
    }
}
