/*
 * Declares the P/Invoke surface of btfsclient.dll: its stdcall entry points, the fixed-layout
 * result structs, the unzip callback signatures and the integer result codes. Helpers turn a code
 * into a block decision, a report category label and a text token. BtfsBlockedException carries
 * one refused file's details on to reporting. A static constructor points the runtime's resolver
 * at the copy under the app's btfslib folder.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace GardaVio.Core;

/// <summary>
/// btfsclient.dll(stdcall) P/Invoke.
/// </summary>
internal static class Btfs
{
    private const string DLL = "btfsclient.dll";
    private const CallingConvention CC = CallingConvention.StdCall;

    // === P/Invoke 선언 ===
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileCheckResultW
    {
        /// <summary>
        /// Field order, types and SizeConst character counts must match the native struct exactly,
        /// or every later field is read from the wrong offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string szFileKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string sz1mHash;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 264)] public string szFilename;
        public long llFileSize;
        public int iCheckResult;
        public int iNumOfFiles;
        public int iTotalPrice;
        /// <summary>
        /// A raw native address kept as nint; the marshaler copies the value but nothing it points
        /// to.
        /// </summary>
        public nint pFiles;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 96)] public string szFilteringKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szKocscLog;
        public long llLogId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileInfoW
    {
        /// <summary>
        /// The same layout rule as FileCheckResultW applies: order and sizes are part of the native
        /// contract.
        /// </summary>
        public int iFileKind;
        public int iCheckResult;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string szFileKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)] public string sz1mHash;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 264)] public string szFilename;
        public long llFileSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szCpName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szCpContentId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 192)] public string szCpGubun;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 192)] public string szSubject;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szEpisode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szGenre;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szDirector;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szActor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string szOpenInfo;
        public int iCpKey;
        public int iGrade;
        public int iSellPrice;
        public int iMobilePrice;
        public uint dwDCID;
        public int iReserved;
        public long llSellId;
    }

    /// <summary>
    /// These are the callback signatures for btfs_SetZipOption; the attribute makes the delegates
    /// marshal as stdcall function pointers, matching the DLL's convention.
    /// </summary>
    [UnmanagedFunctionPointer(CC)]
    public delegate int UnzipStart(nint a, nint w);
    [UnmanagedFunctionPointer(CC)]
    public delegate int UnzipInputPwd(nint a, nint w, int invalid);
    [UnmanagedFunctionPointer(CC)]
    public delegate int UnzipProgress(nint state);
    [UnmanagedFunctionPointer(CC)]
    public delegate void UnzipEnd(nint a, nint w);

    /// <summary>
    /// CharSet.Unicode sends each string argument as UTF-16.
    /// </summary>
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern void btfs_SetLibDirectoryW(string pBaseDir);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_InitW(string pSiteInitCode, string pTvSerialNo);
    /// <summary>
    /// The result is filled in place through ref, so callers get both the int return and the
    /// struct.
    /// </summary>
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_DownCheckW(ref FileCheckResultW r,
        string pFileKey, string p1mHash, string pDownloader, string pFilename,
        long llFileSize, int iBbsIdx, string pBbsTitle);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_UploadFileCheckW(ref FileCheckResultW r,
        string pFilePath, string pUploader, int iBbsIdx, string pBbsTitle);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_BuyCompleteW(ref FileCheckResultW r, string pDownloader, string pDealCode);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_BuyCancelW(ref FileCheckResultW r, string pDownloader);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_DownCompleteW(string pFileKey, string pDownloader);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_DownFileCheckW(ref FileCheckResultW r,
        string pFilePath, string pDownloader, int iBbsIdx, string pBbsTitle);
    /// <summary>
    /// Takes by ref the same struct that a check call filled.
    /// </summary>
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern void btfs_FreeResultW(ref FileCheckResultW r);
    [DllImport(DLL, CallingConvention = CC)]
    public static extern void btfs_SetZipOption(UnzipStart s, UnzipInputPwd p, UnzipProgress pr, UnzipEnd e,
        int iExtractExt);
    [DllImport(DLL, CallingConvention = CC, CharSet = CharSet.Unicode)]
    public static extern int btfs_IsCompressedFileW(string pFilePath);

    /// <summary>
    /// Result codes from the native checks, which IsBlocked, Category and CodeToken each map.
    /// </summary>
    public const int BAN = 10;
    public const int NONE = 11;
    public const int CHARGE = 12;
    public const int MP3_FILE_BAN = 13;
    public const int UNKNOWN = 14;
    public const int XBAN15 = 15;
    public const int BAN_CARTOON = 16;
    public const int REDOWNLOADABLE = 17;
    public const int DETECT_VIRUS = 18;
    public const int XBAN19 = 19;

    /// <summary>
    /// Six codes block: 10, 13, 15, 16, 18 and 19. NONE, CHARGE, UNKNOWN, REDOWNLOADABLE and any
    /// unlisted value let the file through.
    /// </summary>
    public static bool IsBlocked(int code) => code switch
    {
        BAN or MP3_FILE_BAN or XBAN15 or BAN_CARTOON or DETECT_VIRUS or XBAN19 => true,
        // UNKNOWN(14)은 판정 불가 → 통과시킴.
        _ => false,
    };

    /// <summary>특수 PD 여부 — 목록에 999999(전체) 또는 같은 pd가 있으면 true.</summary>
    public static bool IsSpecialPds(string mi, int[] magicPds)
    {
        // A non-numeric mi, or one below 1, is never special. Otherwise a 999999 entry matches any
        // pd and other entries must equal it; for example, mi "42" with [7, 42] gives true and
        // with [7] gives false.
        if (!int.TryParse(mi, out var pd) || pd < 1) return false;
        foreach (var m in magicPds)
            if (m == 999999 || m == pd) return true;
        return false;
    }

    /// <summary>
    /// Label for a report's type field; every code outside the four named groups, including the
    /// non-blocking ones, gets the generic 차단 label.
    /// </summary>
    public static string Category(int code) => code switch
    {
        BAN or MP3_FILE_BAN or BAN_CARTOON => "저작권",
        XBAN15 => "음란물",
        XBAN19 => "불촬물",
        DETECT_VIRUS => "바이러스",
        _ => "차단",
    };

    /// <summary>
    /// Values outside the table become "code" plus the number, so 21 yields "code21".
    /// </summary>
    public static string CodeToken(int code) => code switch
    {
        BAN => "ban",
        MP3_FILE_BAN => "mp3_file_ban",
        XBAN15 => "xban15",
        BAN_CARTOON => "ban_cartoon",
        DETECT_VIRUS => "detect_virus",
        XBAN19 => "xban19",
        NONE => "none",
        UNKNOWN => "unknown",
        CHARGE => "charge",
        REDOWNLOADABLE => "redownloadable",
        _ => "code" + code,
    };

    /// <summary>btfslib 폴더(앱 폴더 아래).</summary>
    public static string LibDir => Path.Combine(AppContext.BaseDirectory, "btfslib");

    /// <summary>
    /// btfsclient.dll 로드 해석: 앱 폴더(btfslib\btfsclient.dll)를 명시 로드.
    /// </summary>
    static Btfs()
    {
        // The resolver covers every DllImport in this assembly but acts only for btfsclient.dll.
        // It returns IntPtr.Zero for other names, or when the file is absent or fails to load,
        // which leaves the runtime's default search in charge.
        NativeLibrary.SetDllImportResolver(typeof(Btfs).Assembly, (name, asm, search) =>
        {
            if (name == DLL)
            {
                var p = Path.Combine(LibDir, DLL);
                if (File.Exists(p) && NativeLibrary.TryLoad(p, out var h)) return h;
            }
            return IntPtr.Zero;
        });
    }
}

/// <summary>btfsclient 차단 거부.</summary>
public sealed class BtfsBlockedException : Exception
{
    /// <summary>
    /// The message joins reason and file name with ": ", so reason "x" and file "a.mp4" give "x:
    /// a.mp4".
    /// </summary>
    public BtfsBlockedException(string reason, string category, string fileName)
        : base(reason + ": " + fileName)
    {
        Reason = reason; Category = category; FileName = fileName;
    }

    public string Reason { get; }
    public string Category { get; }
    public string FileName { get; }
    public int Code { get; init; }
    public long LogId { get; init; }
    public string FileKey { get; init; } = "";
    public string FilteringKey { get; init; } = "";
    public string KocscLog { get; init; } = "";
    /// <summary>
    /// Unlike the init-only values, this one can be set after construction; BlockReportClient sends
    /// it as the path field.
    /// </summary>
    public string LocalPath { get; set; } = "";
}
