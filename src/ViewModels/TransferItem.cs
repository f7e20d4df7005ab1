/*
 * Holds one file in a transfer list as plain data properties plus status flags. Each flag raises
 * PropertyChanged on every set, so bound views refresh. Size is shown in 1024-based units, and
 * DedupKey, which defaults to Name, decides which files a download list treats as already queued.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GardaVio.ViewModels;

/// <summary>전송 항목(받거나 올리는 파일 하나). 대상 라벨은 자식에서.</summary>
public abstract class TransferItem : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string? LocalPath { get; set; }          // 받은/고른 파일 경로
    /// <summary>
    /// Subclasses may override this; DownloadViewModel.AppendAsync skips any file whose key is
    /// already listed.
    /// </summary>
    public virtual string DedupKey => Name;

    /// <summary>
    /// Uses 1024-based units: 1,610,612,736 bytes gives "1.5 GB", 5,000,000 gives "5 MB", and
    /// anything under 1 MiB shows whole KB, so 0 gives "0 KB".
    /// </summary>
    public string SizeText => Size >= 1024L*1024*1024 ? $"{Size/1024.0/1024.0/1024.0:0.0} GB"
                            : Size >= 1024L*1024     ? $"{Size/1048576.0:0} MB"
                            : $"{Size/1024.0:0} KB";
    public string SizeBytesText => $"{Size:N0} bytes";

    private string _status = "전송대기";
    /// <summary>
    /// Raises the event even when the value is unchanged.
    /// </summary>
    public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }
    private string _statusDetail = "";
    public string StatusDetail { get => _statusDetail; set { _statusDetail = value; OnPropertyChanged(nameof(StatusDetail)); } }
    private bool _isBlocked;
    public bool IsBlocked { get => _isBlocked; set { _isBlocked = value; OnPropertyChanged(nameof(IsBlocked)); } }
    private bool _isError;
    public bool IsError { get => _isError; set { _isError = value; OnPropertyChanged(nameof(IsError)); } }
    private bool _isAmbiguous;
    public bool IsAmbiguous { get => _isAmbiguous; set { _isAmbiguous = value; OnPropertyChanged(nameof(IsAmbiguous)); } }
    private double _percent;
    public double Percent { get => _percent; set { _percent = value; OnPropertyChanged(nameof(Percent)); } }
    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); } }
    public int? DrmCode { get; set; }
    public virtual string TargetTag => "";

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the caller's property name when none is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
