/*
 * Exception thrown by LibSignalInterop.Check, which fills only the message and error type. Address
 * and ServiceId stay null unless a constructor call passes them.
 */
namespace SignalCpf.LibSignal.Native;

/// <summary>signal_ffi 返回的错误：消息、错误类型码，以及错误携带的地址 / 服务 ID（有则填）。</summary>
public sealed class LibSignalException : Exception
{
    public LibSignalException(string message, uint errorType = 0, string? address = null, string? serviceId = null,
        Exception? innerException = null)
        : base(message, innerException)
    {
        ErrorType = errorType;
        Address = address;
        ServiceId = serviceId;
    }

    public uint ErrorType { get; }

    public string? Address { get; }

    public string? ServiceId { get; }
}
