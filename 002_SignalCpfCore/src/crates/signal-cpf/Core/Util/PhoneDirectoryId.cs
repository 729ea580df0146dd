namespace SignalCpf.Core.Util;

/// <summary>
/// CDSi phone lookup rows: resolve the best service id (ACI &gt; PNI) and Signal settings UUIDs.
/// </summary>
public static class PhoneDirectoryId
{
    public const string PniPrefix = "PNI:";

    /// <summary>Prefer ACI; fall back to PniPrefix + pni, or null when neither is a valid UUID.</summary>
    public static string? FromCdsi(string? aci, string? pni)
    {
        if (!string.IsNullOrWhiteSpace(aci) && Guid.TryParse(aci.Trim(), out var a))
        {
            // Lowercase "D" format makes the same UUID always produce one string.
            return a.ToString("D").ToLowerInvariant();
        }

        // A blank or unparsable ACI falls back to the PNI.
        return FormatPni(pni);
    }

    /// <summary>Canonical wire id for a PNI-only contact: <c>PNI:</c> + lowercase dashed UUID.</summary>
    public static string? FormatPni(string? pni)
    {
        if (string.IsNullOrWhiteSpace(pni))
        {
            return null;
        }

        var u = pni.Trim();
        // The prefix may already be present (case-insensitive). It is stripped so it is not
        // doubled.
        if (u.StartsWith(PniPrefix, StringComparison.OrdinalIgnoreCase))
        {
            u = u[PniPrefix.Length..];
        }

        return Guid.TryParse(u, out var pid)
            ? PniPrefix + pid.ToString("D").ToLowerInvariant()
            : null;
    }

    /// <summary>
    /// Only the prefix is checked, not whether a valid UUID follows.
    /// </summary>
    public static bool IsPni(string? serviceId) =>
        !string.IsNullOrWhiteSpace(serviceId)
        && serviceId.StartsWith(PniPrefix, StringComparison.OrdinalIgnoreCase);
}
