/*
 * Checks the native group helpers: a random 32-byte master key is turned into a service id and
 * into a conversation id, and only the service id parses back to the key.
 */
using System.Security.Cryptography;
using SignalCpf.LibSignal.Native;
using Xunit;

namespace TransApp.Tests.Signal;

// 通过 002 自己的原生层包装调用 signal_ffi（构建出的替身库）
public class NativeTests
{
    private const string Alice = "5f3c1c52-7c1e-4f2a-9d54-0a6f1f8e2b11";

    [Fact]
    public void GroupConversationIds_LeadBackToTheMasterKey()
    {
        var masterKey = RandomNumberGenerator.GetBytes(32);
        var serviceId = GroupV2Native.MasterKeyServiceId(masterKey);

        Assert.True(GroupV2Native.TryParseMasterKey(serviceId, out var parsed));
        Assert.Equal(masterKey, parsed);
        Assert.Equal(GroupV2Native.FromMasterKey(masterKey), GroupV2Native.FromGroupIdentifier(GroupV2Native.TryGetGroupIdentifier(masterKey)));
        Assert.True(GroupV2Native.IsGroupConversationId(GroupV2Native.FromMasterKey(masterKey)));
        // A group conversation id does not parse as a master key, and a plain ACI is not a group
        // conversation id.
        Assert.False(GroupV2Native.TryParseMasterKey(GroupV2Native.FromMasterKey(masterKey), out _));
        Assert.False(GroupV2Native.IsGroupConversationId(Alice));
    }
}
