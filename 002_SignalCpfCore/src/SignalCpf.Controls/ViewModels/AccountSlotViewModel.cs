using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SignalCpf.Controls.ViewModels;

public sealed partial class AccountSlotViewModel : ObservableObject
{
    public AccountSlotViewModel(
        string instanceName,
        bool useLegacyRoot,
        IAsyncRelayCommand<string> switchCommand,
        IAsyncRelayCommand<string> deleteCommand)
    {
        InstanceName = instanceName;
        UseLegacyRoot = useLegacyRoot;
        SwitchCommand = switchCommand;
        DeleteCommand = deleteCommand;
    }

    public string InstanceName { get; }

    public bool UseLegacyRoot { get; }

    public IAsyncRelayCommand<string> SwitchCommand { get; }

    public IAsyncRelayCommand<string> DeleteCommand { get; }

    public string CurrentBadge => IsCurrent ? "当前" : "";

    public bool CanSwitch => !IsCurrent;

    public string ActionLabel => IsCurrent ? "当前窗口" : IsOpen ? "切换" : "打开";

    public string UnreadLabel => UnreadCount switch
    {
        <= 0 => "",
        > 99 => "99+",
        _ => UnreadCount.ToString()
    };

    public bool HasUnread => UnreadCount > 0;

    public string OnlineLabel => IsOnline ? "在线" : "离线";

    public string Initial
    {
        get
        {
            foreach (var ch in Title)
            {
                if (!char.IsWhiteSpace(ch))
                {
                    return char.ToUpperInvariant(ch).ToString();
                }
            }

            return "?";
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Initial))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    private string _title = "";

    [ObservableProperty]
    private string _subtitle = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnreadLabel))]
    [NotifyPropertyChangedFor(nameof(HasUnread))]
    private int _unreadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnlineLabel))]
    private bool _isOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentBadge))]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    [NotifyPropertyChangedFor(nameof(CanSwitch))]
    private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActionLabel))]
    private bool _isOpen;
}
