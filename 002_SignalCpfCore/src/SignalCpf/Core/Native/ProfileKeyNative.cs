/*
 * Computes profile-key values through libsignal: a version string and a commitment, both bound to
 * a service id, and an access key that depends on the key alone. Each method requires a 32-byte
 * key and an available library. It pins its inputs and a fixed-size output buffer for one native
 * call, and returns null on any failure. TryEncodeServiceId produces the 17-byte service id that
 * the two bound calls need.
 */
using System.Text;

namespace SignalCpf.LibSignal.Native;

/// <summary>libsignal-client ProfileKey：版本 / access key / commitment。</summary>
public static class ProfileKeyNative
{
    public static string? TryGetProfileKeyVersion(ReadOnlySpan<byte> profileKey, string serviceId)
    {
        if (!LibSignalNative.IsAvailable || profileKey.Length != 32)
        {
            return null;
        }

        if (!TryEncodeServiceId(serviceId, out var userId))
        {
            return null;
        }

        // The version is written as up to 64 ASCII bytes; trailing NULs are trimmed when it is
        // converted to a string.
        var output = new byte[64];
        try
        {
            unsafe
            {
                fixed (byte* outPtr = output)
                fixed (byte* keyPtr = profileKey)
                fixed (byte* userPtr = userId)
                {
                    var err = LibSignalNative.ProfileKeyGetProfileKeyVersion(
                        (nint)outPtr,
                        (nint)keyPtr,
                        (nint)userPtr);
                    // A non-zero result is an error handle and is passed to Check before returning
                    // null. An exception from Check ends in the catch below, also as null.
                    if (err != nint.Zero)
                    {
                        LibSignalInterop.Check(err);
                        return null;
                    }
                }
            }

            return Encoding.ASCII.GetString(output).TrimEnd('\0');
        }
        catch
        {
            return null;
        }
    }

    public static byte[]? TryDeriveAccessKey(ReadOnlySpan<byte> profileKey)
    {
        if (!LibSignalNative.IsAvailable || profileKey.Length != 32)
        {
            return null;
        }

        var output = new byte[16];
        try
        {
            unsafe
            {
                fixed (byte* outPtr = output)
                fixed (byte* keyPtr = profileKey)
                {
                    var err = LibSignalNative.ProfileKeyDeriveAccessKey((nint)outPtr, (nint)keyPtr);
                    if (err != nint.Zero)
                    {
                        LibSignalInterop.Check(err);
                        return null;
                    }
                }
            }

            return output;
        }
        catch
        {
            return null;
        }
    }

    public static byte[]? TryGetCommitment(ReadOnlySpan<byte> profileKey, string serviceId)
    {
        if (!LibSignalNative.IsAvailable || profileKey.Length != 32)
        {
            return null;
        }

        if (!TryEncodeServiceId(serviceId, out var userId))
        {
            return null;
        }

        // The commitment output is a fixed 97-byte buffer, returned as is.
        var output = new byte[97];
        try
        {
            unsafe
            {
                fixed (byte* outPtr = output)
                fixed (byte* keyPtr = profileKey)
                fixed (byte* userPtr = userId)
                {
                    var err = LibSignalNative.ProfileKeyGetCommitment(
                        (nint)outPtr,
                        (nint)keyPtr,
                        (nint)userPtr);
                    if (err != nint.Zero)
                    {
                        LibSignalInterop.Check(err);
                        return null;
                    }
                }
            }

            return output;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryEncodeServiceId(string serviceId, out byte[] userId)
    {
        // Byte 0 is the kind, 0 for ACI and 1 for PNI, and bytes 1-16 are the UUID in big-endian
        // order. "PNI:<uuid>" in any letter case sets kind 1, while a bare UUID gives kind 0.
        userId = new byte[17];
        var text = serviceId.Trim();
        byte kind = 0;
        if (text.StartsWith("PNI:", StringComparison.OrdinalIgnoreCase))
        {
            kind = 1;
            text = text[4..];
        }

        // Anything Guid.TryParse rejects, including an empty string after trimming, makes the
        // caller return null.
        if (!Guid.TryParse(text, out var guid))
        {
            return false;
        }

        userId[0] = kind;
        guid.TryWriteBytes(userId.AsSpan(1), bigEndian: true, out _);
        return true;
    }
}
