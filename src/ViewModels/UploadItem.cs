using GardaVio.Core;

namespace GardaVio.ViewModels;

/// <summary>올릴 파일 하나와 그 대상 게시물. 같은 파일도 다른 게시물이면 따로 올린다.</summary>
public sealed class UploadItem : TransferItem
{
    public string? SourcePath { get; set; }
    public UploadTarget? Target { get; set; }
    public string Md5Sum { get; set; } = "";
    public string Hash1m { get; set; } = "";

    private bool _showTarget;
    /// <summary>대상이 둘 이상일 때 켜져 항목에 대상 제목을 붙인다.</summary>
    public bool ShowTarget { get => _showTarget; set { _showTarget = value; OnPropertyChanged(nameof(TargetTag)); } }

    public override string TargetTag => ShowTarget && Target != null ? Target.Title : "";
    public override string DedupKey => SourcePath + "|" + Target?.Idx;
}
