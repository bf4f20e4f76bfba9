/*
 * Main window that drives one proxy connection through three states and keeps the node list and
 * routing mode in a JSON settings file. Settings load once at construction, and RefreshUI rebuilds
 * every label from _state, _tempNode and the selected node. Connecting uses the temporary public
 * node if one is set, otherwise the selected node. It checks that node, fetches the core
 * executable if it is missing, starts the core, and only then points the system proxy at the
 * core's port. Disconnect, a failed connect and window closing all clear the proxy, stop the core
 * and drop the temporary node.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SolviRel;

public partial class MainWindow : Window
{
    private static readonly Brush Green = (Brush)new BrushConverter().ConvertFromString("#34A853")!;
    private static readonly Brush Gray = (Brush)new BrushConverter().ConvertFromString("#9AA0A6")!;
    private static readonly Brush Amber = (Brush)new BrushConverter().ConvertFromString("#F9AB00")!;
    private const string GlyphPower = "\uE7E8";
    private const string GlyphSync = "\uE895";

    /// <summary>
    /// While _state is Connecting, the connect button and the public-node card ignore clicks, which
    /// blocks a second start.
    /// </summary>
    enum State { Disconnected, Connecting, Connected }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVIREL", "settings.json");

    private readonly SingBoxService _core = new();
    private Settings _settings = new();
    private State _state = State.Disconnected;
    /// <summary>
    /// This node takes precedence over _settings.Selected in both ConnectAsync and RefreshUI, and
    /// it is set back to null on disconnect or on a failed connect.
    /// </summary>
    private Node? _tempNode;   // 临时节点（公开节点），不入列表

    public MainWindow()
    {
        InitializeComponent();
        // Settings must be loaded before RefreshUI, because RefreshUI reads _settings.Selected and
        // _settings.SmartRouting.
        LoadSettings();
        RefreshUI();
    }

    private void LoadSettings()
    {
        try
        {
            // A missing file keeps the defaults. A read or JSON error, or a file holding the JSON
            // null, falls back to a fresh Settings without telling the user.
            if (File.Exists(SettingsPath))
                _settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath)) ?? new Settings();
        }
        catch { _settings = new Settings(); }
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Write errors are swallowed, so the in-memory settings stay in use even when they
            // could not be persisted.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private void RefreshUI()
    {
        // The label priority is the temporary public node, then the selected node, then a prompt
        // to import when neither exists.
        NodeName.Text = _tempNode != null ? "[公开·应急] " + _tempNode.Name : _settings.Selected?.Name ?? "点此导入节点";
        ModeName.Text = _tempNode != null ? "全局代理（公开节点）"
            : _settings.SmartRouting ? "智能分流" : "全局代理";

        switch (_state)
        {
            case State.Disconnected:
                StatusText.Text = "未连接";
                Circle.Fill = Gray;
                Glyph.Text = GlyphPower;
                BtnText.Text = "连接";
                break;
            case State.Connecting:
                StatusText.Text = "正在连接...";
                Circle.Fill = Amber;
                Glyph.Text = GlyphSync;
                BtnText.Text = "连接中";
                break;
            case State.Connected:
                StatusText.Text = "已连接";
                Circle.Fill = Green;
                Glyph.Text = GlyphPower;
                BtnText.Text = "断开";
                break;
        }
    }

    private async void ConnectBtn_Click(object sender, MouseButtonEventArgs e)
    {
        // A click during Connecting does nothing. Otherwise the same button toggles between
        // disconnecting and connecting.
        if (_state == State.Connecting) return;
        if (_state == State.Connected)
        {
            Disconnect();
        }
        else
        {
            await ConnectAsync();
        }
    }

    private async Task ConnectAsync()
    {
        var node = _tempNode ?? _settings.Selected;
        if (node == null || !node.IsValid)
        {
            MessageBox.Show(this, "请先点下方“节点”卡片，从剪贴板导入 vless 链接。", "还没有节点", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // When the core is missing, the user must agree to the download and the download must
        // succeed, or the connect stops here.
        if (!SingBoxService.ExeExists)
        {
            if (MessageBox.Show(this, "未找到内核 sing-box.exe。是否现在从服务器下载到程序目录？", "缺少内核",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // DownloadCoreAsync resets _state to Disconnected in its finally block, so the state
            // is set to Connecting again just below.
            if (!await DownloadCoreAsync(node)) return;
        }
        _state = State.Connecting;
        RefreshUI();
        try
        {
            // Smart routing is forced off for public nodes whatever the saved mode is, which
            // matches the mode label RefreshUI shows for them.
            await _core.StartAsync(node, !node.IsPublic && _settings.SmartRouting);
            // The system proxy is switched on only after the core has started. If enabling it
            // throws, the catch block still stops the core.
            SystemProxy.Enable(SingBoxService.ProxyPort);
            _state = State.Connected;
        }
        catch (Exception ex)
        {
            // The rollback mirrors Disconnect, so a failure leaves no running core, no system
            // proxy and no temporary node.
            _core.Stop();
            SystemProxy.Disable();
            _tempNode = null;
            _state = State.Disconnected;
            MessageBox.Show(this, ex.Message, "连接失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        RefreshUI();
    }

    private void Disconnect()
    {
        // The proxy is cleared before the core stops, so the system setting is not left pointing
        // at a port with no listener.
        SystemProxy.Disable();
        _core.Stop();
        _tempNode = null;
        _state = State.Disconnected;
        RefreshUI();
    }

    private async void PublicCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (_state == State.Connecting) return;
        if (_state == State.Connected)
        {
            MessageBox.Show(this, "请先断开当前连接，再选择公开节点。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!SingBoxService.ExeExists)
        {
            MessageBox.Show(this, "公开节点测速需要内核 sing-box.exe。请先把它放到本程序同目录，或用自家节点连接一次让它自动下载。",
                "缺少内核", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new PublicNodesWindow { Owner = this };
        // Only a dialog closed with true and a selected node replaces the temporary node. The
        // connect then starts at once.
        if (dlg.ShowDialog() == true && dlg.SelectedNode is { } node)
        {
            _tempNode = node;
            RefreshUI();
            await ConnectAsync();
        }
    }

    private void NodeCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (_state != State.Disconnected)
        {
            MessageBox.Show(this, "请先断开再切换节点。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Settings are saved and the labels refreshed only when the node dialog returns true.
        if (new NodeWindow(_settings) { Owner = this }.ShowDialog() == true)
        {
            SaveSettings();
            RefreshUI();
        }
    }

    private void ModeCard_Click(object sender, MouseButtonEventArgs e)
    {
        // The mode can be toggled while connected, but a running core keeps the routing it was
        // started with until the next connect.
        _settings.SmartRouting = !_settings.SmartRouting;
        SaveSettings();
        RefreshUI();
        if (_state == State.Connected)
        {
            MessageBox.Show(this, "分流模式已切换，重连后生效。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async Task<bool> DownloadCoreAsync(Node node)
    {
        try
        {
            _state = State.Connecting;   // 下载期间挡住再次点击连接
            Mouse.OverrideCursor = Cursors.Wait;
            StatusText.Text = "下载内核中...";
            // The progress callback may run off the UI thread, so each status message is
            // marshalled through Dispatcher.Invoke.
            await SingBoxService.DownloadCoreAsync(node.ConsoleHost, msg => Dispatcher.Invoke(() => StatusText.Text = msg));
            return true;
        }
        catch (Exception ex)
        {
            // The manual download address is built from the node's ConsoleHost and the service's
            // console port.
            MessageBox.Show(this, "下载失败：" + ex.Message + $"\n\n可在浏览器打开 http://{node.ConsoleHost}:{SingBoxService.ConsolePort}/download/ " +
                            "手动下载 sing-box.exe，放到本程序同目录后再连接。",
                "下载失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // This always runs, whether the download succeeds or fails: it lifts the click block
            // and the wait cursor.
            _state = State.Disconnected;
            Mouse.OverrideCursor = null;
            RefreshUI();
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cleanup errors during shutdown are swallowed so they cannot interfere with closing the
        // window.
        try { SystemProxy.Disable(); _core.Stop(); } catch { }
    }
}
