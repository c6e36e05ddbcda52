using System.Windows.Controls;

namespace eddySetup;

/// <summary>
/// Shown in the menu frame before a connection.
/// </summary>
public partial class LandingPage : Page
{
    public LandingPage()
    {
        InitializeComponent();
    }
}
