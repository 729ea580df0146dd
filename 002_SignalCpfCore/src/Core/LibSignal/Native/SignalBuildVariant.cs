namespace SignalCpf.LibSignal.Native;

/// <summary>signal_connection_manager_new 的 build_variant 参数。</summary>
public enum SignalBuildVariant : byte
{
    Production = 0,
    Beta = 1,
}
