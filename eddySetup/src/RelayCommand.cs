using System.Windows.Input;

namespace eddySetup;

/// <summary>
/// An ICommand that runs the action it is given.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object> execute;

    public RelayCommand(Action<object> execute)
    {
        this.execute = execute;
    }

    public event EventHandler CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => execute(parameter);
}
