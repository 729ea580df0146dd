/*
 * ProvisioningProgressKind.Unspecified is zero, the value of default(ProvisioningProgressKind).
 */
namespace SignalCpf.Core.Models;

public enum ProvisioningProgressKind
{
    Unspecified,
    QrReady,
    WaitingForScan,
    Linked,
    Failed,
    Timeout,
}
