/*
 * Declares the structs, callback delegate types and int constants used to exchange data with the
 * signal_ffi native library. Each delegate is marked Cdecl so it can become a native function
 * pointer, and the store and listener structs hold such pointers as nint fields next to an opaque
 * context value. The structs use default sequential layout, so field order must match the native
 * layout. Reordering or inserting a field shifts every field after it.
 */
using System.Runtime.InteropServices;
using SignalCpf.Net.WebSocket;

namespace SignalCpf.LibSignal.Native
{
    /// <summary>
    /// Callbacks report back to native code through an int return; pointer parameters such as
    /// outChange are written by the callback, which is why the delegate is unsafe.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int IdentitySaveKeyFn(nint ctx, byte* outChange,
        SignalMutPointer address, SignalMutPointer publicKey);

    /// <summary>
    /// The loaded record goes out through the SignalMutPointer* slot, keyed by a uint id.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int KyberLoadFn(nint ctx, SignalMutPointer* outRecord, uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int KyberMarkUsedFn(nint ctx, uint id, uint signedPreKeyId, SignalMutPointer baseKey);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int KyberStoreFn(nint ctx, uint id, SignalMutPointer record);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int PreKeyLoadFn(nint ctx, SignalMutPointer* outRecord, uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int PreKeyRemoveFn(nint ctx, uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int PreKeyStoreFn(nint ctx, uint id, SignalMutPointer record);

    /// <summary>
    /// Sender keys are looked up by address together with a 16-byte SignalUuid passed by value.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SenderKeyLoadFn(nint ctx, SignalMutPointer* outRecord,
        SignalMutPointer address, SignalUuid distributionId);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SenderKeyStoreFn(nint ctx, SignalMutPointer address,
        SignalUuid distributionId, SignalMutPointer record);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SessionLoadFn(nint ctx, SignalMutPointer* outRecord, SignalMutPointer address);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SessionStoreFn(nint ctx, SignalMutPointer address, SignalMutPointer record);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate int SignedPreKeyLoadFn(nint ctx, SignalMutPointer* outRecord, uint id);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int SignedPreKeyStoreFn(nint ctx, uint id, SignalMutPointer record);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StoreDestroyFn(nint ctx);

    /// <summary>
    /// Pairs one borrowed buffer with a borrowed slice of nuint lengths.
    /// </summary>
    public struct SignalBorrowedBytestringArray
    {
        public SignalBorrowedBuffer Bytes;
        public SignalBorrowedSliceOfUsize Lengths;
    }

    /// <summary>
    /// Holds only a base address and a length; nothing here frees that memory, so it has to stay
    /// valid for the call it is passed to.
    /// </summary>
    public struct SignalBorrowedSliceOfBuffers
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalBorrowedSliceOfConstPointers
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalBorrowedSliceOfUsize
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalBytestringArray
    {
        public SignalOwnedBuffer Bytes;
        public SignalOwnedBufferOfUsize Lengths;
    }

    public static class SignalCiphertextMessageType
    {
        public const int Whisper = 2;
        public const int PreKey = 3;
        public const int SenderKey = 7;
        public const int Plaintext = 8;
    }

    public struct SignalConstPointerStore
    {
        public nint Raw;
    }

    public static class SignalEnvelopeType
    {
        public const int Ciphertext = 1;
        public const int PreKeyBundle = 3;
        public const int UnidentifiedSender = 6;
        public const int SenderKey = 7;
    }

    /// <summary>
    /// Callbacks are stored as raw addresses. A delegate converted to one must stay referenced from
    /// managed code while native code can call it, because the garbage collector does not track the
    /// raw address.
    /// </summary>
    public struct SignalFfiChatListenerStruct
    {
        public nint Ctx;
        public nint ReceivedIncomingMessage;
        public nint ReceivedQueueEmpty;
        public nint ReceivedAlerts;
        public nint ReceivedServerTimestamp;
        public nint ConnectionInterrupted;
        public nint Destroy;
    }

    /// <summary>
    /// Message, Headers and Body are native pointers or owned buffers, so reading this struct does
    /// not copy their contents into managed memory.
    /// </summary>
    public struct SignalFfiChatResponse
    {
        public ushort Status;
        public nint Message;
        public SignalOwnedBufferOfCStringPtr Headers;
        public SignalOwnedBuffer Body;
    }

    internal struct SignalFfiConnectChatBridgeStruct
    {
        public nint Context;
        public nint GetConnectionManager;
        public nint Destroy;
    }

    /// <summary>
    /// Each store struct is a context value followed by function pointer fields; native code reads
    /// them by position, not by name.
    /// </summary>
    public struct SignalFfiIdentityKeyStore
    {
        public nint Ctx;
        public nint GetLocalIdentityKeyPair;
        public nint GetLocalRegistrationId;
        public nint GetIdentityKey;
        public nint SaveIdentityKey;
        public nint IsTrustedIdentity;
        public nint Destroy;
    }

    public struct SignalFfiKyberPreKeyStore
    {
        public nint Ctx;
        public nint LoadKyberPreKey;
        public nint StoreKyberPreKey;
        public nint MarkKyberPreKeyUsed;
        public nint Destroy;
    }

    public struct SignalFfiPreKeyStore
    {
        public nint Ctx;
        public nint LoadPreKey;
        public nint StorePreKey;
        public nint RemovePreKey;
        public nint Destroy;
    }

    /// <summary>
    /// All four fields are raw addresses, not managed strings.
    /// </summary>
    internal struct SignalFfiRegistrationCreateSessionRequest
    {
        public nint Number;
        public nint PushToken;
        public nint Mcc;
        public nint Mnc;
    }

    public struct SignalFfiSenderKeyStore
    {
        public nint Ctx;
        public nint LoadSenderKey;
        public nint StoreSenderKey;
        public nint Destroy;
    }

    public struct SignalFfiSessionStore
    {
        public nint Ctx;
        public nint LoadSession;
        public nint StoreSession;
        public nint Destroy;
    }

    public struct SignalFfiSignedPreKeyStore
    {
        public nint Ctx;
        public nint LoadSignedPreKey;
        public nint StoreSignedPreKey;
        public nint Destroy;
    }

    /// <summary>
    /// Same base-plus-length shape as the borrowed slices; FreeBuffer takes these two values as its
    /// arguments.
    /// </summary>
    public struct SignalOwnedBuffer
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalOwnedBufferOfCStringPtr
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalOwnedBufferOfUsize
    {
        public nint Base;
        public nuint Length;
    }

    public struct SignalPairOfCStringPtrBool
    {
        public nint First;
        /// <summary>
        /// Marshals the bool as one byte; the default bool marshalling uses four bytes and would
        /// change the struct's size and layout.
        /// </summary>
        [MarshalAs(UnmanagedType.I1)]
        public bool Second;
    }

    public struct SignalPairPrivatePublic
    {
        public SignalMutPointer First;
        public SignalMutPointer Second;
    }

    public unsafe struct SignalUuid
    {
        /// <summary>
        /// Inline 16-byte array, so the UUID travels by value inside the struct with no separate
        /// allocation.
        /// </summary>
        public fixed byte Bytes[16];

        public static SignalUuid FromBytes(ReadOnlySpan<byte> bytes)
        {
            // Any other length throws before copying; e.g. a 15- or 32-byte span raises
            // ArgumentException.
            if (bytes.Length != 16) throw new ArgumentException("UUID 须为 16 字节。", nameof(bytes));
            var uuid = new SignalUuid();
            // uuid is a local, so its fixed buffer can be addressed without pinning and filled
            // through a span over it.
            bytes.CopyTo(new Span<byte>(uuid.Bytes, 16));
            return uuid;
        }
    }
}
