// Stand-in for the WPF-UI package's ListViewItem, which the registry here does not serve: only what
// eddySetup uses, an item whose Content is set.
namespace Wpf.Ui.Controls;

public class ListViewItem : System.Windows.Controls.ListViewItem
{
}
