using System.Windows;

namespace SolviRel;

/// <summary>节点列表：从剪贴板导入链接，或选择要连接的节点。</summary>
public partial class NodeWindow : Window
{
    private readonly Settings _settings;

    public NodeWindow(Settings settings)
    {
        InitializeComponent();
        _settings = settings;
        foreach (var node in settings.Nodes)
            NodeList.Items.Add($"{node.Name}    {node.Server}:{node.Port}");
        NodeList.SelectedIndex = settings.SelectedIndex;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        Node node;
        try
        {
            node = Node.Parse(Clipboard.GetText());
        }
        catch (FormatException ex)
        {
            MessageBox.Show(this, ex.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _settings.Nodes.Add(node);
        _settings.SelectedIndex = _settings.Nodes.Count - 1;
        DialogResult = true;
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        if (NodeList.SelectedIndex < 0) return;
        _settings.SelectedIndex = NodeList.SelectedIndex;
        DialogResult = true;
    }
}
