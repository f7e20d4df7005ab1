/*
 * Wraps btfsclient.dll for the app. Initialize loads and starts the library once, and the check
 * methods pass file or upload details to the native calls, wrapping each raw result and return
 * code in a BtfsDecision together with this service. Every native call goes through one shared
 * lock, so checks, purchase calls and result freeing never run concurrently. IsCompressed answers
 * false until a successful Initialize has set Available.
 */
using System.IO;
using System.Runtime.InteropServices;
using static GardaVio.Core.Btfs;

namespace GardaVio.Core;

/// <summary>
/// btfsclient 초기화·검사 래퍼.
///
/// 1) btfs_SetLibDirectoryW로 btfslib 경로 지정
/// 2) btfs_InitW(SiteKey, "")
/// 3) 검사 결과는 BtfsDecision으로 반환
/// </summary>
public sealed class BtfsService
{
    public bool Enabled { get; }
    /// <summary>
    /// Set to true only when btfs_InitW returns 0, and nothing here sets it back.
    /// </summary>
    public bool Available { get; private set; }
    /// <summary>
    /// Holds why init failed: a missing DLL, a nonzero init code or an exception message. It stays
    /// null when none of these occurred.
    /// </summary>
    public string? InitError { get; private set; }

    /// <summary>
    /// Site init code passed to btfs_InitW.
    /// </summary>
    public const string SiteKey = "YOUR_BTFS_SITE_KEY";
    private bool _initTried;
    // DLL 호출은 동시에 진입하지 않도록 단일 락으로 직렬화.
    private readonly object _lock = new();

    /// <param name="enabled">true면 btfslib로 실제 검사.</param>
    public BtfsService(bool enabled = true) => Enabled = enabled;

    /// <summary>최초 1회만 초기화. 이후 호출은 즉시 반환. 초기화 실패해도 앱은 계속 돎.</summary>
    public void Initialize()
    {
        if (!Enabled) return;
        lock (_lock) InitializeLocked();
    }

    private void InitializeLocked()
    {
        // _initTried is set before any work, so a failed init is never retried; the app keeps
        // running with Available false and InitError set.
        if (_initTried) return;
        _initTried = true;
        try
        {
            var libDir = Btfs.LibDir;
            // Checking for the file first reports a missing DLL together with its folder, instead
            // of relying on a load failure.
            if (!File.Exists(Path.Combine(libDir, "btfsclient.dll")))
            {
                InitError = "btfsclient.dll 없음 (" + libDir + ")";
                Log.Error("btfs dll missing: " + libDir, null);
                return;
            }

            Btfs.btfs_SetLibDirectoryW(libDir);
            var rc = Btfs.btfs_InitW(SiteKey, "");
            if (rc == 0)
            {
                Available = true;
                // The zip callbacks are optional here: a failure is logged, but Available stays
                // true.
                try { Btfs.btfs_SetZipOption(ZipStart, ZipPwd, ZipProgress, ZipEnd, 1); }
                catch (Exception exZip) { Log.Error("btfs SetZipOption failed", exZip); }
                Log.Info("btfs init ok");
            }
            else
            {
                InitError = $"btfs_InitW 반환 {rc}";
                Log.Error($"btfs init failed rc={rc}", null);
            }
        }
        catch (Exception ex)
        {
            InitError = ex.Message;
            Log.Error("btfs init exception", ex);
        }
    }

    /// <summary>
    /// btfslib에 파일키·해시·파일명·크기·게시물 정보를 넘겨 다운로드 차단 여부 판정.
    /// </summary>
    public BtfsDecision Check(string fileKey, string hash1m, string user, string filename,
                              long size, int bbsIdx, string title)
    {
        lock (_lock)
        {
            var r = default(FileCheckResultW);
            // Null arguments become empty strings before marshaling, so the DLL always receives a
            // string for each of them.
            var rc = Btfs.btfs_DownCheckW(ref r, fileKey ?? "", hash1m ?? "", user ?? "", filename ?? "",
                                          size, bbsIdx, title ?? "");
            return new BtfsDecision(this, r, rc, fileKey ?? "", user ?? "");
        }
    }

    /// <summary>업로드할 파일의 차단 여부 판정.</summary>
    public BtfsDecision UploadCheck(string path, string user, int bbsIdx, string title)
    {
        lock (_lock)
        {
            var r = default(FileCheckResultW);
            var rc = Btfs.btfs_UploadFileCheckW(ref r, path, user ?? "", bbsIdx, title ?? "");
            // Uploads carry no file key, so the decision gets an empty one; CheckFile does the
            // same.
            return new BtfsDecision(this, r, rc, "", user ?? "");
        }
    }

    public bool IsCompressed(string path)
    {
        // Returns false without touching the DLL when the service is disabled or init has not
        // succeeded.
        if (!Enabled || !Available) return false;
        lock (_lock)
        {
            try { return Btfs.btfs_IsCompressedFileW(path) != 0; }
            catch (Exception ex) { Log.Error("btfs IsCompressedFile failed: " + path, ex); return false; }
        }
    }

    /// <summary>
    /// 받은 파일을 넘겨 차단 여부 판정.
    /// </summary>
    public BtfsDecision CheckFile(string path, string user, int bbsIdx, string title)
    {
        lock (_lock)
        {
            var r = default(FileCheckResultW);
            var rc = Btfs.btfs_DownFileCheckW(ref r, path, user ?? "", bbsIdx, title ?? "");
            return new BtfsDecision(this, r, rc, "", user ?? "");
        }
    }

    internal int BuyComplete(ref FileCheckResultW r, string user, string dealCode)
    {
        // These internal calls share the lock; Monitor is reentrant, so calling them on a thread
        // that already holds it does not deadlock.
        lock (_lock) return Btfs.btfs_BuyCompleteW(ref r, user, dealCode);
    }
    internal int BuyCancel(ref FileCheckResultW r, string user)
    {
        lock (_lock) return Btfs.btfs_BuyCancelW(ref r, user);
    }
    internal int DownComplete(string fileKey, string user)
    {
        lock (_lock) return Btfs.btfs_DownCompleteW(fileKey, user);
    }
    internal void Free(ref FileCheckResultW r)
    {
        lock (_lock) Btfs.btfs_FreeResultW(ref r);
    }

    // 콜백 — 내용 없는 pass-through
    private static readonly UnzipStart ZipStart = (_, _) => 1;
    /// <summary>
    /// The delegates live in static readonly fields so they stay reachable for as long as the DLL
    /// may call them; a collected delegate would leave the DLL holding a dangling function pointer.
    /// </summary>
    private static readonly UnzipInputPwd ZipPwd = (_, _, _) => 0;
    private static readonly UnzipProgress ZipProgress = _ => 1;
    private static readonly UnzipEnd ZipEnd = (_, _) => { };
}
