using System.Windows.Controls;
using eddyCalibration.EvneRex.Interface;

namespace eddySetup;

/// <summary>
/// The INFO tab: the Info entries of the device's description.
/// </summary>
public partial class InfoPage : Page
{
    public InfoPage(EvneRexAPI evnerexAPI)
    {
        InitializeComponent();
        InfoDataGrid.ItemsSource = evnerexAPI.GetInfoDictionary();
    }
}
