/*
 * Keeps the app to a single instance. The first process takes a named mutex, builds the
 * BtfsService and window, listens on a pipe of the same name, and opens the session parsed from
 * its arguments. A later process finds the mutex taken, sends its arguments to the pipe as one
 * tab-joined line, and shuts down. The listener parses that line the same way and passes the
 * session to the window.
 */
using System.IO;
using System.IO.Pipes;
using System.Windows;
using GardaVio.Core;

namespace GardaVio;

/// <summary>
/// 시작: 명령줄 "download|upload 웹호스트 사용자 작업번호 자격증명"을 세션으로 받아 창을 연다(세션이 없으면
/// 올리기 데모). 이미 떠 있는 창이 있으면 세션을 그 창에 넘기고 끝난다.
/// </summary>
public partial class App : Application
{
    private const string InstanceName = "GardaVio.Instance";
    private Mutex? _instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // first is true only when this process created the mutex.
        _instance = new Mutex(true, InstanceName, out bool first);
        if (!first)
        {
            HandOver(e.Args);
            Shutdown();
            return;
        }
        var btfs = new BtfsService(true);
        btfs.Initialize();
        var window = new MainWindow(btfs);
        MainWindow = window;
        window.Show();
        // Started before awaiting OpenAsync so that later launches are accepted while the first
        // session loads.
        _ = ListenAsync(window);
        await window.OpenAsync(ParseSession(e.Args));
    }

    /// <summary>(올리기인지, 세션). 형식이 맞지 않으면 세션 없음(올리기 데모).</summary>
    private static (bool upload, DownloadSession? session) ParseSession(string[] a) =>
        a.Length == 5 && a[0] is "download" or "upload"
            ? (a[0] == "upload", new DownloadSession(a[1], a[2], a[3], a[4]))
            : (true, null);

    private static void HandOver(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            // Waits up to 3000 ms; a timeout throws and is only logged.
            pipe.Connect(3000);
            using var w = new StreamWriter(pipe);
            w.WriteLine(string.Join("\t", args));
        }
        catch (Exception ex) { Log.Error("session hand-over to the running window failed", ex); }
    }

    /// <summary>나중에 뜬 실행이 넘기는 세션을 받아 창에 준다.</summary>
    private static async Task ListenAsync(MainWindow window)
    {
        // Each pass serves one connection and reads one line. Errors are logged and the loop
        // continues.
        while (true)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                using var r = new StreamReader(pipe);
                var line = await r.ReadLineAsync();
                if (line != null) await window.OpenAsync(ParseSession(line.Split('\t')));
            }
            catch (Exception ex) { Log.Error("session hand-over failed", ex); }
        }
    }
}
