/*
 * Derives call SRTP keys and salts from a Curve25519 agreement between a local private key and a
 * remote public key, fed through HKDF-SHA256. Negotiate serves one-to-one calls and binds both
 * identity keys into the HKDF info. NegotiateGroup uses a different info prefix, caller-supplied
 * extra bytes and shorter keys. Both cut a single HKDF output into a client key, client salt,
 * server key and server salt, in that order.
 */
using SignalCpf.Protocol.Crypto;
using System.Security.Cryptography;
using System.Text;

namespace SignalCpf.Core.Util;

public sealed record RingRtcGroupSrtpMaterial(byte[] ClientKey, byte[] ClientSalt, byte[] ServerKey, byte[] ServerSalt);

public static class RingRtcSrtpKeys
{
    public const int KeySize = 32;
    public const int SaltSize = 12;
    /// <summary>
    /// 32*2 + 12*2 = 88 bytes of HKDF output.
    /// </summary>
    public const int OkmSize = KeySize * 2 + SaltSize * 2;
    public const int GroupKeySize = 16;
    /// <summary>
    /// 16*2 + 12*2 = 56 bytes of HKDF output.
    /// </summary>
    public const int GroupOkmSize = GroupKeySize * 2 + SaltSize * 2;

    private static readonly byte[] Salt = new byte[KeySize];
    private static readonly byte[] InfoPrefix = Encoding.ASCII.GetBytes("Signal_Calling_20200807_SignallingDH_SRTPKey_KDF");
    private static readonly byte[] GroupInfoPrefix = Encoding.ASCII.GetBytes("Signal_Group_Call_20211105_SignallingDH_SRTPKey_KDF");

    public static RingRtcSrtpMaterial Negotiate(
        ReadOnlySpan<byte> localPrivateKey,
        ReadOnlySpan<byte> remotePublicKey,
        ReadOnlySpan<byte> callerIdentityKey,
        ReadOnlySpan<byte> calleeIdentityKey)
    {
        var agreement = Curve25519.CalculateAgreement(remotePublicKey, localPrivateKey);
        // Caller identity key then callee identity key; both peers must use this same order, or
        // their info bytes differ and they derive different keys.
        var info = new byte[InfoPrefix.Length + callerIdentityKey.Length + calleeIdentityKey.Length];
        InfoPrefix.CopyTo(info, 0);
        callerIdentityKey.CopyTo(info.AsSpan(InfoPrefix.Length));
        calleeIdentityKey.CopyTo(info.AsSpan(InfoPrefix.Length + callerIdentityKey.Length));
        var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, agreement, OkmSize, Salt, info);
        // With OkmSize 88 the slices are bytes 0–31, 32–43, 44–75 and 76–87.
        return new RingRtcSrtpMaterial(
            okm.AsSpan(0, KeySize).ToArray(),
            okm.AsSpan(KeySize, SaltSize).ToArray(),
            okm.AsSpan(KeySize + SaltSize, KeySize).ToArray(),
            okm.AsSpan(KeySize + SaltSize + KeySize, SaltSize).ToArray());
    }

    public static RingRtcGroupSrtpMaterial NegotiateGroup(
        ReadOnlySpan<byte> localPrivateKey,
        ReadOnlySpan<byte> remotePublicKey,
        ReadOnlySpan<byte> hkdfExtraInfo)
    {
        var agreement = Curve25519.CalculateAgreement(remotePublicKey, localPrivateKey);
        // Info is the group prefix followed directly by the extra bytes.
        var info = new byte[GroupInfoPrefix.Length + hkdfExtraInfo.Length];
        GroupInfoPrefix.CopyTo(info, 0);
        hkdfExtraInfo.CopyTo(info.AsSpan(GroupInfoPrefix.Length));
        var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, agreement, GroupOkmSize, Salt, info);
        // With GroupOkmSize 56 the slices are bytes 0–15, 16–27, 28–43 and 44–55.
        return new RingRtcGroupSrtpMaterial(
            okm.AsSpan(0, GroupKeySize).ToArray(),
            okm.AsSpan(GroupKeySize, SaltSize).ToArray(),
            okm.AsSpan(GroupKeySize + SaltSize, GroupKeySize).ToArray(),
            okm.AsSpan(GroupKeySize + SaltSize + GroupKeySize, SaltSize).ToArray());
    }
}
