using CPF.Controls;

namespace SignalCpf.Controls.ViewModels;

public sealed class AccountWindowRegistry : IAccountWindowBridge
{
    private readonly Dictionary<MainViewModel, Window> _windows = new();

    public Func<MainViewModel, Window>? Factory { get; set; }

    public void Register(MainViewModel viewModel, Window window)
        => _windows[viewModel] = window;

    public void Unregister(MainViewModel viewModel)
        => _windows.Remove(viewModel);

    public void Present(MainViewModel viewModel)
    {
        if (TryReveal(viewModel))
        {
            return;
        }

        var factory = Factory ?? throw new InvalidOperationException("Account window factory is not set.");
        var window = factory(viewModel);
        Register(viewModel, window);
        window.Show();
    }

    public void Activate(MainViewModel viewModel)
    {
        if (!TryReveal(viewModel))
        {
            Present(viewModel);
        }
    }

    public void ShowAccountList()
    {
    }

    public void Close(MainViewModel viewModel)
    {
        if (_windows.Remove(viewModel, out var window))
        {
            window.Close();
        }
    }

    private bool TryReveal(MainViewModel viewModel)
    {
        if (!_windows.TryGetValue(viewModel, out var window))
        {
            return false;
        }

        window.Show();
        window.WindowState = WindowState.Normal;
        window.ViewImpl?.Activate();
        window.Focus();
        return true;
    }
}
