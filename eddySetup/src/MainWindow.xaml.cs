using System.ComponentModel;
using System.Windows;

namespace eddySetup;

/// <summary>
/// Shows the connection page, and disconnects from the device when the window closes.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ConnectionTypeSelectorPage connectionPage;

    public MainWindow()
    {
        InitializeComponent();
        connectionPage = new ConnectionTypeSelectorPage();
        mainFrame.Navigate(connectionPage);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        connectionPage.GetCloseCommand().Execute(null);
    }
}
