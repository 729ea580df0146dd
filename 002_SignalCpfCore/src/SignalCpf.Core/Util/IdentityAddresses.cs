/*
 * Gives both trimmed storage keys for a service id, the bare id then id.1. For example, " abc "
 * gives abc and abc.1, and blank input gives none.
 */
namespace SignalCpf.Core.Util;

/// <summary>身份钥在存储里的键：按 ServiceId 存，也可能按 libsignal 地址 <c>serviceId.1</c>（主设备）存。</summary>
public static class IdentityAddresses
{
    public static IReadOnlyList<string> KeysFor(string serviceId)
    {
        if (string.IsNullOrWhiteSpace(serviceId))
        {
            return [];
        }

        var id = serviceId.Trim();
        return [id, id + ".1"];
    }
}
