using System.Windows;

namespace eddySetup;

public partial class App : Application
{
}
