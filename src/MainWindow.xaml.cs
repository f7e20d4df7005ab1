using System.Collections.ObjectModel;
using System.Windows;
using GardaVio.Core;
using GardaVio.ViewModels;

namespace GardaVio;

/// <summary>받기·올리기 화면을 탭으로 보이는 창. 세션은 그 종류의 화면에 넘긴다.</summary>
public partial class MainWindow : Window
{
    private readonly BtfsService _btfs;
    private readonly Dictionary<bool, TransferViewModelBase> _withSession = new();

    public ObservableCollection<TransferViewModelBase> Views { get; } = new();

    public MainWindow(BtfsService btfs)
    {
        _btfs = btfs;
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// 같은 종류의 세션 화면이 있으면 AppendAsync, 없으면 그 세션으로 만들어 LoadAsync(세션 없는 데모 화면은
    /// 바꾼다). 세션이 없으면 화면이 하나도 없을 때만 올리기 데모를 연다.
    /// </summary>
    public async Task OpenAsync((bool upload, DownloadSession? session) s)
    {
        Activate();
        if (s.session == null)
        {
            if (Views.Count == 0) await Add(new UploadViewModel(null)).LoadAsync();
            return;
        }
        if (_withSession.TryGetValue(s.upload, out var vm))
        {
            Tabs.SelectedItem = vm;
            await vm.AppendAsync(s.session);
            return;
        }
        vm = s.upload ? new UploadViewModel(s.session, _btfs) : new DownloadViewModel(s.session, _btfs);
        _withSession[s.upload] = vm;
        if (Views.FirstOrDefault(v => v.IsUpload == s.upload) is { } demo) Views.Remove(demo);
        await Add(vm).LoadAsync();
    }

    private TransferViewModelBase Add(TransferViewModelBase vm)
    {
        Views.Add(vm);
        Tabs.SelectedItem = vm;
        return vm;
    }
}
