// Stands in for the web-hard site's file server (CRLF text lines in code page 949 on TCP 29999) for tests and local runs.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebHard;

internal sealed class FileServer : IAsyncDisposable
{
    public const int Port = 29999;
    private static readonly Encoding Cp949;

    private sealed class Session
    {
        public string? User;
        public long Offset;
        public TcpListener? Data;
        public Task<TcpClient>? Accepted;
    }

    private readonly StandInSite site;
    private readonly TcpListener listener = new(IPAddress.Loopback, Port);
    private readonly CancellationTokenSource stop = new();
    private Task accepting = Task.CompletedTask;

    static FileServer()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Cp949 = Encoding.GetEncoding(949);
    }

    public FileServer(StandInSite site) => this.site = site;

    public void Start()
    {
        listener.Start();
        accepting = AcceptAsync();
    }

    public async ValueTask DisposeAsync()
    {
        stop.Cancel();
        listener.Stop();
        await accepting;
        stop.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var session = new Session();
        try
        {
            using (client)
            {
                client.NoDelay = true;
                var stream = client.GetStream();
                await ReadLineAsync(stream);
                while (await ReadLineAsync(stream) is { } line && line != "end")
                {
                    var parts = line.Split(' ', 2);
                    var arg = parts.Length > 1 ? parts[1] : "";
                    var reply = parts[0] switch
                    {
                        "ccc" => arg.Trim() == "1.0" ? "20 1 1" : "51 version",
                        "lgn" => Login(session, arg),
                        "chp" => session.User == null ? "53 not logged in" : $"20 {site.Packets(session.User)}",
                        "tim" => "20 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        "piv" => OpenData(session),
                        "RES" => Resume(session, arg),
                        "pdo" or "fre" or "fdo" => await SendFileAsync(session, arg, stream),
                        _ => "53 unknown command",
                    };
                    await WriteLineAsync(stream, reply);
                }
            }
        }
        catch (Exception) { }
        finally { CloseData(session); }
    }

    private string Login(Session session, string arg)
    {
        var t = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length < 3 || !site.Login(t[1], t[2])) return "53 login failed";
        session.User = t[1];
        return "20 ok";
    }

    private static string OpenData(Session session)
    {
        CloseData(session);
        session.Data = new TcpListener(IPAddress.Loopback, 0);
        session.Data.Start();
        session.Accepted = session.Data.AcceptTcpClientAsync();
        return $"29 127.0.0.1,{((IPEndPoint)session.Data.LocalEndpoint).Port}";
    }

    private static string Resume(Session session, string arg)
    {
        session.Offset = long.TryParse(arg.Trim(), out var offset) ? Math.Max(0, offset) : 0;
        return $"21 {session.Offset}";
    }

    private async Task<string> SendFileAsync(Session session, string arg, NetworkStream command)
    {
        var t = arg.Split(' ', 4);
        var path = session.User != null && session.Accepted != null && t.Length >= 2 ? site.Locate(session.User, t[1]) : null;
        if (path == null || !File.Exists(path))
        {
            CloseData(session);
            return session.User == null ? "53 not logged in" : "53 no such file";
        }
        await WriteLineAsync(command, "15 ok");
        using (var data = await session.Accepted!.WaitAsync(TimeSpan.FromSeconds(30), stop.Token))
        await using (var file = File.OpenRead(path))
        {
            file.Position = Math.Min(session.Offset, file.Length);
            await file.CopyToAsync(data.GetStream(), stop.Token);
        }
        CloseData(session);
        session.Offset = 0;
        return "20 transfer complete";
    }

    private static void CloseData(Session session)
    {
        if (session.Accepted is { IsCompletedSuccessfully: true } accepted) accepted.Result.Dispose();
        session.Data?.Stop();
        session.Data = null;
        session.Accepted = null;
    }

    private async Task<string?> ReadLineAsync(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (await stream.ReadAsync(one, stop.Token) == 1)
        {
            if (one[0] == '\n' && bytes.Count > 0 && bytes[^1] == '\r') return Cp949.GetString(bytes.ToArray(), 0, bytes.Count - 1);
            bytes.Add(one[0]);
        }
        return null;
    }

    private async Task WriteLineAsync(NetworkStream stream, string line) =>
        await stream.WriteAsync(Cp949.GetBytes(line + "\r\n"), stop.Token);
}
