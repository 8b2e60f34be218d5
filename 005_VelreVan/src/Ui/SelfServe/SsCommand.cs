namespace VelreVan.Ui.SelfServe;

// The self-serve windows' back command (SsWindow, PbxManageWindow). It was declared only beside the older
// PbxHub in PbxHub.2.cs, which stays out of the build; the declaration is taken from there unchanged.
internal sealed class SsCommand : System.Windows.Input.ICommand
{
    private readonly Action _run;
    public SsCommand(Action run) => _run = run;

    public event EventHandler? CanExecuteChanged
    {
        add { } remove { }
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run();
}
