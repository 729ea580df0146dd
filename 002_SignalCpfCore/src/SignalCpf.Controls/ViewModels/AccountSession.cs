namespace SignalCpf.Controls.ViewModels;

public sealed class AccountSession
{
    internal AccountSession(AccountCatalogEntry entry, SignalCpfApp app, MainViewModel viewModel)
    {
        Entry = entry;
        App = app;
        ViewModel = viewModel;
    }

    public AccountCatalogEntry Entry { get; }

    public SignalCpfApp App { get; }

    public MainViewModel ViewModel { get; }

    public string InstanceName => Entry.InstanceName;
}
