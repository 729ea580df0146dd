/*
 * Declares two delegate types that receive store handles wrapped in SignalConstPointerStore, one
 * for a sender key store and one for five stores, plus a provisioning listener struct of context
 * and callback pointers.
 */
namespace SignalCpf.LibSignal.Stores
{
    public delegate void SenderKeyStoreAction(Native.SignalConstPointerStore senderKey);

    public delegate void StorePointersAction(
        Native.SignalConstPointerStore identity,
        Native.SignalConstPointerStore session,
        Native.SignalConstPointerStore preKey,
        Native.SignalConstPointerStore signedPreKey,
        Native.SignalConstPointerStore kyber);
}

namespace SignalCpf.Net.Ffi
{
    public struct SignalFfiProvisioningListenerStruct
    {
        public nint Ctx;
        public nint ReceivedAddress;
        public nint ReceivedEnvelope;
        public nint ConnectionInterrupted;
        public nint Destroy;
    }
}
