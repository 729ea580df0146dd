/*
 * Lists three server profiles; SelfHosted is zero, so default(SignalServerProfile) is SelfHosted.
 */
namespace SignalCpf.Core.Options;

public enum SignalServerProfile
{
    SelfHosted,
    Official,
    Staging,
}
