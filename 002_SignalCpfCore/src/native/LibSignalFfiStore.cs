/*
 * Declares Cdecl callback signatures for an identity key store: each writes its result through an
 * out pointer and returns an int status to native code.
 */
using System.Runtime.InteropServices;

namespace SignalCpf.LibSignal.Native;

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int IdentityGetKeyFn(
    nint ctx,
    SignalMutPointer* outPublicKey,
    SignalMutPointer address);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int IdentityGetLocalKeyPairFn(
    nint ctx,
    SignalPairPrivatePublic* outPair);

[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int IdentityGetLocalRegistrationIdFn(
    nint ctx,
    uint* outId);

/// <summary>
/// outTrusted is written as a byte, not a bool, and direction is a raw uint.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public unsafe delegate int IdentityIsTrustedFn(
    nint ctx,
    byte* outTrusted,
    SignalMutPointer address,
    SignalMutPointer publicKey,
    uint direction);
