using System.Security.Cryptography;
using SignalCpf.LibSignal.Native;
using Xunit;

namespace TransApp.Tests.Signal;

// 通过 002 自己的原生层包装调用 signal_ffi（构建出的替身库）
public class NativeTests
{
    private const string Alice = "5f3c1c52-7c1e-4f2a-9d54-0a6f1f8e2b11";
    private const string Bob = "0b9a7e61-2d44-4c3b-8a8e-6e3d5f0c9a27";

    [Fact]
    public void GroupMasterKey_GivesStableParams_AndItsCiphertextsOpenOnlyWithThem()
    {
        Assert.True(LibSignalNative.IsAvailable);
        var masterKey = RandomNumberGenerator.GetBytes(32);
        var secret = GroupV2Native.TryGetSecretParams(masterKey);
        Assert.Equal(289, secret!.Length);
        Assert.Equal(secret, GroupV2Native.TryGetSecretParams(masterKey));
        Assert.Equal(97, GroupV2Native.TryGetPublicParams(masterKey)!.Length);
        Assert.Equal(GroupV2Native.TryGetPublicParams(masterKey), GroupV2Native.TryGetPublicParams(masterKey));

        var blob = "群名：周末爬山"u8.ToArray();
        var encryptedBlob = GroupV2Native.TryEncryptBlob(secret, blob);
        var encryptedId = GroupV2Native.TryEncryptServiceId(secret, "PNI:" + Bob);
        Assert.Equal(blob, GroupV2Native.TryDecryptBlob(secret, encryptedBlob));
        Assert.Equal("PNI:" + Bob, GroupV2Native.TryDecryptServiceId(secret, encryptedId));
        Assert.Equal(encryptedId, GroupV2Native.TryEncryptServiceId(secret, "PNI:" + Bob));

        var otherGroup = GroupV2Native.TryGetSecretParams(RandomNumberGenerator.GetBytes(32))!;
        Assert.Null(GroupV2Native.TryDecryptBlob(otherGroup, encryptedBlob));
        Assert.Null(GroupV2Native.TryDecryptServiceId(otherGroup, encryptedId));
    }

    [Fact]
    public void GroupConversationIds_LeadBackToTheMasterKey()
    {
        var masterKey = RandomNumberGenerator.GetBytes(32);
        var serviceId = GroupV2Native.MasterKeyServiceId(masterKey);

        Assert.True(GroupV2Native.TryParseMasterKey(serviceId, out var parsed));
        Assert.Equal(masterKey, parsed);
        Assert.Equal(GroupV2Native.FromMasterKey(masterKey), GroupV2Native.FromGroupIdentifier(GroupV2Native.TryGetGroupIdentifier(masterKey)));
        Assert.True(GroupV2Native.IsGroupConversationId(GroupV2Native.FromMasterKey(masterKey)));
        Assert.False(GroupV2Native.TryParseMasterKey(GroupV2Native.FromMasterKey(masterKey), out _));
        Assert.False(GroupV2Native.IsGroupConversationId(Alice));
    }

    [Fact]
    public void ProfileKey_VersionAndAccessKey_AgreeBetweenTwoHolders()
    {
        var profileKey = RandomNumberGenerator.GetBytes(32);
        var copyHeldByContact = profileKey.ToArray();

        var version = ProfileKeyNative.TryGetProfileKeyVersion(profileKey, Alice);
        Assert.Equal(64, version!.Length);
        Assert.Equal(version, ProfileKeyNative.TryGetProfileKeyVersion(copyHeldByContact, Alice.ToUpperInvariant()));
        Assert.Equal(ProfileKeyNative.TryDeriveAccessKey(profileKey), ProfileKeyNative.TryDeriveAccessKey(copyHeldByContact));
        Assert.Equal(16, ProfileKeyNative.TryDeriveAccessKey(profileKey)!.Length);

        Assert.NotEqual(version, ProfileKeyNative.TryGetProfileKeyVersion(profileKey, Bob));
        Assert.NotEqual(version, ProfileKeyNative.TryGetProfileKeyVersion(RandomNumberGenerator.GetBytes(32), Alice));
        Assert.Null(ProfileKeyNative.TryGetProfileKeyVersion(profileKey, "not-a-uuid"));
    }

    [Fact]
    public void SafetyNumber_IsTheSameForBothParties()
    {
        var aliceAci = Guid.Parse(Alice).ToByteArray(bigEndian: true);
        var bobAci = Guid.Parse(Bob).ToByteArray(bigEndian: true);
        var aliceKey = RandomNumberGenerator.GetBytes(33);
        aliceKey[0] = 0x05;
        var bobKey = RandomNumberGenerator.GetBytes(32); // 不带 0x05 前缀的 32 字节形式

        var seenByAlice = FingerprintNative.TryCreate(aliceAci, aliceKey, bobAci, bobKey);
        var seenByBob = FingerprintNative.TryCreate(bobAci, bobKey, aliceAci, aliceKey);

        Assert.Matches("^[0-9]{60}$", seenByAlice!.DisplayString);
        Assert.Equal(seenByAlice.DisplayString, seenByBob!.DisplayString);
        var otherKey = RandomNumberGenerator.GetBytes(32);
        Assert.NotEqual(seenByAlice.DisplayString, FingerprintNative.TryCreateDisplayString(aliceAci, aliceKey, bobAci, otherKey));
    }
}
