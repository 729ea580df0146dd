namespace SignalCpf.Core.Util;

/// <summary>把 ACI 的 text UUID（或带 PNI: 前缀）转成 16 字节 UUID 数组，供各类 V2/V3/PNI ServiceId 二进制场景复用。避免多处 new Guid() 之后重复 ToByteArray。</summary>
public static class AciBytes
{
    /// <summary>把 ACI（text UUID，允许 PNI: 前缀）解析为 16 字节。解析失败抛 <see cref="ArgumentException"/>。</summary>
    public static byte[] ToUuidBytes(string aci)
    {
        var text = aci.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase) ? aci[4..] : aci;
        if (!Guid.TryParse(text, out var guid))
            throw new ArgumentException("invalid ACI", nameof(aci));
        // bigEndian keeps the bytes in the order the text reads; the default layout swaps the
        // first three groups.
        return guid.ToByteArray(bigEndian: true);
    }
}
