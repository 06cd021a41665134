// STAND-IN, not the real licence server. It answers the program's licence validation call
// (POST /v1/licenses/validate) and every other request by refusing: {"valid":false,...}.
// It never accepts a key. Start: dotnet run --project stubs/LicenseServer -- [port]
// then point the program at it: FSD_LICENSE_SERVER_URL=http://localhost:<port>
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FolderSpaceDetective.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>
    /// Listens on localhost; port 0 picks a free port. BaseAddress is what the program needs.
    /// </summary>
    public LicenseServerStandIn(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseAddress = $"http://localhost:{port}";
        _listener.Prefixes.Add(BaseAddress + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            var body = Encoding.UTF8.GetBytes("{\"valid\":false,\"error\":\"license_key not found (licence-server stand-in: every key is refused).\"}");
            context.Response.StatusCode = 404;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();

    public static void Main(string[] args)
    {
        using var server = new LicenseServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 5087);
        Console.WriteLine($"Licence-server stand-in (refuses every key) at {server.BaseAddress}; Ctrl+C stops it.");
        Console.WriteLine($"Point the program at it: FSD_LICENSE_SERVER_URL={server.BaseAddress}");
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }
}
