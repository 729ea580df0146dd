/*
 * Drives a libsignal SVR2 SGX client through its handshake and its encrypted exchange, holding one
 * native client handle. Callers create the session from the mrenclave, the attestation bytes and
 * the current Unix time, and send the InitialRequest bytes. They pass the reply to
 * CompleteHandshake, and only after that use EstablishedSend and EstablishedRecv. Dispose destroys
 * the handle.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

/// <summary>
/// libsignal SVR2 SGX 客户端状态机包装：创建 → 初始请求 → 完成握手 → 加密收发。
/// </summary>
public sealed class Svr2SgxSession : IDisposable
{
    /// <summary>
    /// Native client handle; it is zero after Dispose, which keeps a second Dispose from destroying
    /// it again.
    /// </summary>
    private SignalMutPointer _client;

    [DllImport("signal_ffi", EntryPoint = "signal_svr2_client_new", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint Svr2ClientNew(
        out SignalMutPointer outClient,
        SignalBorrowedBuffer mrenclave,
        SignalBorrowedBuffer attestation,
        ulong currentTimestamp);

    [DllImport("signal_ffi", EntryPoint = "signal_sgx_client_state_initial_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SgxInitialRequest(out SignalOwnedBuffer outBuf, SignalConstPointer client);

    [DllImport("signal_ffi", EntryPoint = "signal_sgx_client_state_complete_handshake", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SgxCompleteHandshake(SignalMutPointer client, SignalBorrowedBuffer handshake);

    [DllImport("signal_ffi", EntryPoint = "signal_sgx_client_state_established_send", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SgxEstablishedSend(
        out SignalOwnedBuffer outBuf,
        SignalMutPointer client,
        SignalBorrowedBuffer plaintext);

    [DllImport("signal_ffi", EntryPoint = "signal_sgx_client_state_established_recv", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SgxEstablishedRecv(
        out SignalOwnedBuffer outBuf,
        SignalMutPointer client,
        SignalBorrowedBuffer ciphertext);

    [DllImport("signal_ffi", EntryPoint = "signal_sgx_client_state_destroy", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SgxDestroy(SignalMutPointer client);

    /// <summary>
    /// Private, so sessions come only from Create.
    /// </summary>
    private Svr2SgxSession(SignalMutPointer client)
    {
        _client = client;
    }

    /// <summary>attestation：服务端 attestation 字节；unixSeconds：当前 Unix 时间（秒）。</summary>
    public static Svr2SgxSession Create(
        ReadOnlySpan<byte> mrenclave,
        ReadOnlySpan<byte> attestation,
        ulong unixSeconds)
    {
        SignalMutPointer client = default;
        // Spans cannot be captured by the lambdas below, so both inputs are copied to arrays
        // first.
        var mrCopy = mrenclave.ToArray();
        var attCopy = attestation.ToArray();
        LibSignalInterop.WithBorrowedBuffer(mrCopy, mr =>
            LibSignalInterop.WithBorrowedBuffer(attCopy, att =>
                LibSignalInterop.Check(Svr2ClientNew(out client, mr, att, unixSeconds))));
        return new Svr2SgxSession(client);
    }

    public byte[] InitialRequest()
    {
        var owned = default(SignalOwnedBuffer);
        // The initial request reads the client through a const pointer, while the later steps take
        // it mutably.
        LibSignalInterop.Check(SgxInitialRequest(out owned, SignalConstPointer.From(_client)));
        // TakeBuffer turns the owned native buffer into the returned managed array.
        return LibSignalInterop.TakeBuffer(ref owned);
    }

    public void CompleteHandshake(ReadOnlySpan<byte> handshakeResponse)
    {
        LibSignalInterop.WithBorrowedBuffer(handshakeResponse, buf =>
            LibSignalInterop.Check(SgxCompleteHandshake(_client, buf)));
    }

    public byte[] EstablishedSend(ReadOnlySpan<byte> plaintext)
    {
        var owned = default(SignalOwnedBuffer);
        // The plaintext is lent only for the duration of the call, and the encrypted result comes
        // back in owned.
        LibSignalInterop.WithBorrowedBuffer(plaintext, buf =>
            LibSignalInterop.Check(SgxEstablishedSend(out owned, _client, buf)));
        return LibSignalInterop.TakeBuffer(ref owned);
    }

    public byte[] EstablishedRecv(ReadOnlySpan<byte> ciphertext)
    {
        var owned = default(SignalOwnedBuffer);
        LibSignalInterop.WithBorrowedBuffer(ciphertext, buf =>
            LibSignalInterop.Check(SgxEstablishedRecv(out owned, _client, buf)));
        return LibSignalInterop.TakeBuffer(ref owned);
    }

    public void Dispose()
    {
        if (_client.Raw == nint.Zero)
        {
            return;
        }

        // The error result from destroy is ignored, and the handle is cleared afterwards.
        _ = SgxDestroy(_client);
        _client = default;
    }
}
