using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// The tests share the data folder and the licence address, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VideoOverlay.Tests;

internal static class TestSetup
{
    internal static readonly int LicensePort = FreePort();

    /// <summary>
    /// Runs before any path or service is touched: user data goes to a fresh folder (LocalApplicationData
    /// follows XDG_DATA_HOME on Linux) and the licence check asks this machine.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "videooverlay-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "VideoOverlay"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
        Environment.SetEnvironmentVariable("VIDEOOVERLAY_LICENSE_DB_URL", $"http://localhost:{LicensePort}");
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>
/// A localhost server answering each path from the test's own table; other paths get 404.
/// </summary>
internal sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, string> _bodies;

    internal TestServer(int port, Dictionary<string, string> bodies)
    {
        _bodies = bodies;
        BaseUrl = $"http://localhost:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    internal string BaseUrl { get; }
    internal List<string> RequestedPaths { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }

            var path = context.Request.RawUrl ?? "/";
            lock (RequestedPaths) RequestedPaths.Add(path);
            var found = _bodies.TryGetValue(path, out var body);
            context.Response.StatusCode = found ? 200 : 404;
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
