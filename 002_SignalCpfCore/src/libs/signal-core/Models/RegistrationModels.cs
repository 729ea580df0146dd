/*
 * RegistrationProgressKind.Unspecified is zero, the value of default(RegistrationProgressKind).
 */
namespace SignalCpf.Core.Models;

public enum RegistrationProgressKind
{
    Unspecified,
    SessionCreated,
    CaptchaRequired,
    CodeRequested,
    Verified,
    Registered,
    Failed,
    RegistrationLocked,
}
