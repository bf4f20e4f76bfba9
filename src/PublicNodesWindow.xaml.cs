using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Windows;

namespace SolviRel;

/// <summary>公开节点：从 CDN 控制台取列表，逐个经内核测速，选一个临时使用。</summary>
public partial class PublicNodesWindow : Window
{
    private const string TestUrl = "http://www.gstatic.com/generate_204";

    private sealed class Row(Node node)
    {
        public Node Node { get; } = node;
        public long? Delay { get; set; }
        public bool Tested { get; set; }
        public override string ToString() =>
            $"{Node.Name}    {(!Tested ? "待测" : Delay is { } ms ? ms + " ms" : "超时")}";
    }

    private readonly SingBoxService _core = new();
    private readonly CancellationTokenSource _cts = new();

    public Node? SelectedNode { get; private set; }

    public PublicNodesWindow()
    {
        InitializeComponent();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        List<Row> rows;
        try
        {
            rows = (await SingBoxService.FetchPublicNodesAsync(Node.CdnConsoleHost)).Select(n => new Row(n)).ToList();
        }
        catch (Exception ex)
        {
            if (_cts.IsCancellationRequested) return;
            MessageBox.Show(this, "获取公开节点失败：" + ex.Message, "公开节点", MessageBoxButton.OK, MessageBoxImage.Error);
            DialogResult = false;
            return;
        }
        NodeList.ItemsSource = rows;
        for (var i = 0; i < rows.Count; i++)
        {
            if (_cts.IsCancellationRequested) return;
            StatusText.Text = $"测速中 {i + 1}/{rows.Count}";
            rows[i].Delay = await TestAsync(rows[i].Node);
            rows[i].Tested = true;
            NodeList.Items.Refresh();
        }
        if (_cts.IsCancellationRequested) return;
        NodeList.ItemsSource = rows.OrderBy(r => r.Delay ?? long.MaxValue).ToList();
        StatusText.Text = rows.Count == 0 ? "暂无可用的公开节点" : "测速完成，选择一个节点连接";
    }

    /// <summary>为节点启动内核（全局模式），经本地代理请求一次测速地址，返回毫秒数；失败返回 null。</summary>
    private async Task<long?> TestAsync(Node node)
    {
        try
        {
            await _core.StartAsync(node, false);
            var handler = new HttpClientHandler { Proxy = new WebProxy($"http://127.0.0.1:{SingBoxService.ProxyPort}"), UseProxy = true };
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            var watch = Stopwatch.StartNew();
            using var resp = await http.GetAsync(TestUrl, _cts.Token);
            return resp.IsSuccessStatusCode ? watch.ElapsedMilliseconds : null;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            _core.Stop();
        }
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (NodeList.SelectedItem is not Row row) return;
        SelectedNode = row.Node;
        DialogResult = true;
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        _cts.Cancel();
        _core.Stop();
    }
}
