using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SolviRel;
using Xunit;

// 测试占用 17921 与 8090 端口，且共用程序目录下的 sing-box.exe：不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolviRel.Tests;

public class CoreTests
{
    private static readonly string Stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
    private static readonly string StandIn = Path.Combine(Stubs, "sing-box");

    private static void PlaceCore()
    {
        File.Copy(StandIn, SingBoxService.ExePath, true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(SingBoxService.ExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }

    /// <summary>启动 stubs/console.py；Dispose 时结束它。</summary>
    private sealed class ConsoleServer : IDisposable
    {
        private readonly Process _process;

        public ConsoleServer(params string[] args)
        {
            var psi = new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(Stubs, "console.py") }, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            _process = Process.Start(psi)!;
            for (var i = 0; i < 100 && !Listening(SingBoxService.ConsolePort); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    [Fact]
    public async Task Connect_StartsCoreOnProxyPort_WithNodeConfig()
    {
        PlaceCore();
        var node = Node.Parse(NodeParseTests.Reality);
        var core = new SingBoxService();

        await core.StartAsync(node, true);
        Assert.True(Listening(SingBoxService.ProxyPort));
        var config = File.ReadAllText(SingBoxService.ConfigPath);
        foreach (var part in new[] { "\"203.0.113.10\"", "\"server_port\": 443", NodeParseTests.Uuid, NodeParseTests.Pbk, "\"geosite-cn\"" })
            Assert.Contains(part, config);
        core.Stop();
        Assert.False(Listening(SingBoxService.ProxyPort));

        await core.StartAsync(node, false);
        core.Stop();
        Assert.DoesNotContain("geosite-cn", File.ReadAllText(SingBoxService.ConfigPath));
    }

    [Fact]
    public async Task Connect_PortTaken_ThrowsCoreMessage()
    {
        PlaceCore();
        var blocker = new TcpListener(IPAddress.Loopback, SingBoxService.ProxyPort);
        blocker.Start();
        try
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new SingBoxService().StartAsync(Node.Parse(NodeParseTests.Reality), true));
            Assert.Contains("内核启动失败", ex.Message);
            Assert.Contains("listen tcp 127.0.0.1:17921", ex.Message);
        }
        finally { blocker.Stop(); }
        Assert.False(Listening(SingBoxService.ProxyPort));
    }

    [Fact]
    public async Task DownloadCore_FromConsole_WritesCoreAndReportsProgress()
    {
        File.Delete(SingBoxService.ExePath);
        var seen = new List<string>();
        using (new ConsoleServer())
            await SingBoxService.DownloadCoreAsync("127.0.0.1", seen.Add);
        Assert.True(SingBoxService.ExeExists);
        Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(SingBoxService.ExePath));
        Assert.Equal("下载内核中... 100%", seen.Last());
    }

    [Fact]
    public async Task DownloadCore_NotFoundOrConsoleDown_ThrowsAndLeavesNoFile()
    {
        File.Delete(SingBoxService.ExePath);
        using (new ConsoleServer(Path.Combine(Stubs, "missing")))
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => SingBoxService.DownloadCoreAsync("127.0.0.1", _ => { }));
            Assert.Contains("404", ex.Message);
        }
        await Assert.ThrowsAsync<HttpRequestException>(() => SingBoxService.DownloadCoreAsync("127.0.0.1", _ => { }));
        Assert.Empty(Directory.GetFiles(AppContext.BaseDirectory, "sing-box.exe*"));
    }

    [Fact]
    public async Task FetchPublicNodes_KeepsRoutableGoodNodesAsPublic()
    {
        using (new ConsoleServer())
        {
            var nodes = await SingBoxService.FetchPublicNodesAsync("127.0.0.1");
            Assert.Equal(new[] { "public-1", "public-2", "public-3" }, nodes.Select(n => n.Name));
            Assert.All(nodes, n => Assert.True(n.IsPublic));
        }
        await Assert.ThrowsAsync<HttpRequestException>(() => SingBoxService.FetchPublicNodesAsync("127.0.0.1"));
    }
}
