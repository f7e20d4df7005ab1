using System.Runtime.InteropServices;
using static GardaVio.Core.Btfs;

namespace GardaVio.Core;

/// <summary>
/// btfsclient 검사 결과 하나. 결과 구조체는 Dispose에서 BtfsService.Free로 한 번만 돌려준다.
/// 구매·완료 호출은 검사한 파일 키와 사용자로 서비스에 넘긴다.
/// </summary>
public sealed class BtfsDecision : IDisposable
{
    private readonly BtfsService _service;
    private FileCheckResultW _result;
    private readonly int _rc;
    private readonly string _fileKey;
    private readonly string _user;
    private bool _freed;

    internal BtfsDecision(BtfsService service, FileCheckResultW result, int rc, string fileKey, string user)
    {
        _service = service;
        _result = result;
        _rc = rc;
        _fileKey = fileKey;
        _user = user;
    }

    /// <summary>호출이 실패했으면 그 반환 코드, 아니면 판정 코드(BAN/NONE/CHARGE…).</summary>
    public int Code => _rc != 0 ? _rc : _result.iCheckResult;
    public bool IsError => Code < 0;
    public int NumFiles => _result.iNumOfFiles;
    public string FilteringKey => _result.szFilteringKey ?? "";
    public int FirstFileKind => FirstFile()?.iFileKind ?? 0;
    /// <summary>넘겨준 파일 키, 없으면(파일 검사) 모듈이 구한 키.</summary>
    private string FileKey => string.IsNullOrEmpty(_fileKey) ? _result.szFileKey ?? "" : _fileKey;

    private FileInfoW? FirstFile() =>
        _result.pFiles != 0 && _result.iNumOfFiles > 0 ? Marshal.PtrToStructure<FileInfoW>(_result.pFiles) : null;

    /// <summary>차단 코드면 올리기 차단 예외, 아니면 null. 올리기 모드와 통과 등급은 판정에 쓰지 않는다
    /// (ALL-PASS 등급은 UploadGate가 검사 전에 걸러 낸다).</summary>
    public BtfsBlockedException? UploadBlocked(int upMode, string passLevel, string name) => Blocked("업로드 차단", name);

    public BtfsBlockedException? DownloadBlocked(string name) => Blocked("다운로드 차단", name);

    private BtfsBlockedException? Blocked(string reason, string name) => IsBlocked(Code)
        ? new BtfsBlockedException(reason, Category(Code), name)
        {
            Code = Code,
            LogId = _result.llLogId,
            FileKey = FileKey,
            FilteringKey = FilteringKey,
            KocscLog = _result.szKocscLog ?? "",
        }
        : null;

    /// <summary>첫 파일의 CP 정보. CP 콘텐츠 번호가 없으면 null.</summary>
    public UploadCpInfo? UploadCp()
    {
        var f = FirstFile();
        if (f is not { } fi || string.IsNullOrEmpty(fi.szCpContentId)) return null;
        return new UploadCpInfo(fi.iCheckResult, fi.iSellPrice, fi.szCpContentId, fi.szSubject ?? "", fi.iCpKey, fi.szCpGubun ?? "");
    }

    public int BuyComplete(string dealCode) => _service.BuyComplete(ref _result, _user, dealCode);
    public int BuyCancel() => _service.BuyCancel(ref _result, _user);
    public int DownComplete() => _service.DownComplete(FileKey, _user);

    public void Dispose()
    {
        if (_freed) return;
        _freed = true;
        _service.Free(ref _result);
    }
}
