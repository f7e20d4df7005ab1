using GardaVio.Core;

namespace GardaVio.ViewModels;

/// <summary>받을 파일 하나: 목록의 원본 항목과 그 목록의 계정 정보.</summary>
public sealed class DownloadItem : TransferItem
{
    public string FileKey { get; set; } = "";
    public string Hash1m { get; set; } = "";
    public string FileServerIp { get; set; } = "";
    public ManifestFile? Source { get; set; }
    public string User { get; set; } = "";
    public string UserPass { get; set; } = "";
    public string FpVersion { get; set; } = "";
    public string Host { get; set; } = "";
}
