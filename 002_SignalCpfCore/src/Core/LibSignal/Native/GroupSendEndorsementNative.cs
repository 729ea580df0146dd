/*
 * Produces a full group-send token from a server endorsements response. The member list is packed
 * into 17-byte service-id encodings, and the response is received natively into one endorsement
 * per member, possibly followed by a combined one. The endorsements that match the destinations
 * are then selected or combined. The result is turned into a token and then into a full token
 * stamped with the response's expiration. The only shared state is the cached server params handle
 * taken from GroupV2AuthNative; everything else belongs to the call. Exceptions along the path
 * return null.
 */
using System.Runtime.InteropServices;
namespace SignalCpf.LibSignal.Native;

// Endorsement combine / group-send token creation for sender-key group sends.
public static class GroupSendEndorsementNative
{
    // `destinations` = members excluding local; compact when it equals
    // `groupMembersIncludingSelf` minus local, else build over just the destinations.
    public static byte[]? TryBuildFullToken(bool staging, ReadOnlySpan<byte> secretParams289, string localAci,
        IReadOnlyList<string> groupMembersIncludingSelf, IReadOnlyList<string> destinations, ReadOnlySpan<byte> responseBytes)
    {
        // Inputs are checked before any allocation. The secret params must be exactly 289 bytes
        // because they later reach native code as a raw pointer with no length.
        if (!LibSignalNative.IsAvailable || secretParams289.Length != 289 || responseBytes.IsEmpty
            || groupMembersIncludingSelf.Count == 0
            || destinations.Count == 0
            || !GroupV2Native.TryEncodeServiceId(localAci, out var local17))
            return null;

        // Null here means at least one member string could not be encoded, and the whole build is
        // abandoned.
        var concatenatedMembers = ConcatenateServiceIds(groupMembersIncludingSelf);
        if (concatenatedMembers is null) return null;

        // The span is copied into an array because the lambdas below cannot capture a span and
        // need something they can pin.
        var secret = secretParams289.ToArray();
        var server = GroupV2AuthNative.ServerParamsHandle(staging);
        // Seconds since the epoch. The same value is used both when receiving the endorsements and
        // when rejecting an expired response.
        var now = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        try
        {
            // Member endorsements, optionally followed by a trailing combined endorsement.
            var endorsements = Receive(responseBytes, concatenatedMembers, local17, now, secret, server);
            // An empty array also comes back when the native output lacked its bytes or lengths
            // buffer.
            if (endorsements.Length == 0) return null;

            var toCombine = CombineForDestinations(groupMembersIncludingSelf, destinations, localAci, endorsements);
            if (toCombine is null || toCombine.Length <= 0) return null;

            ulong expiration = 0;
            LibSignalInterop.WithBorrowedBuffer(responseBytes, buf =>
            {
                LibSignalInterop.Check(LibSignalNative.GroupSendEndorsementsGetExpiration(out expiration, buf));
            });
            // The expiration is read from the raw response and must be strictly later than now.
            // For example, with now = 1000, an expiration of 1000 is rejected.
            if (expiration <= now) return null;

            // The token is derived with the same secret params that were used to receive the
            // endorsements.
            var token = ToToken(toCombine, secret);
            return ToFullToken(token, expiration);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Each id fills a fixed 17-byte slot in input order, so member i starts at offset i*17. For
    /// example, three members give 51 bytes, with the second member at offset 17. An empty list
    /// yields an empty array, not null.
    /// </summary>
    public static byte[]? ConcatenateServiceIds(IReadOnlyList<string> serviceIds)
    {
        var result = new byte[serviceIds.Count * 17];
        for (int i = 0; i < serviceIds.Count; i++)
        {
            if (!GroupV2Native.TryEncodeServiceId(serviceIds[i], out var encoded)) return null;
            encoded.CopyTo(result, i * 17);
        }
        return result;
    }

    /// <summary>
    /// Nests two borrowed buffers and pins the local id and the secret, so all four stay fixed for
    /// one native receive call. The resulting byte-string array is then copied out and freed.
    /// </summary>
    private static unsafe byte[][] Receive(ReadOnlySpan<byte> responseBytes, byte[] concatenatedMembers,
        byte[] local17, ulong now, byte[] secret289, SignalMutPointer server)
    {
        return LibSignalInterop.WithBorrowedBuffer(responseBytes, response =>
            LibSignalInterop.WithBorrowedBuffer(concatenatedMembers, members =>
            {
                fixed (byte* selfPtr = local17)
                fixed (byte* secretPtr = secret289)
                {
                    SignalBytestringArray outArray = default;
                    LibSignalInterop.Check(LibSignalNative.GroupSendEndorsementsReceiveAndCombine(out outArray,
                        response, members, (IntPtr)selfPtr, now, (IntPtr)secretPtr,
                        SignalConstPointer.From(server)));
                    return TakeBytestringArray(ref outArray);
                }
            }));
    }

    // If destinations == group minus local (compact), use the trailing combined
    // endorsement; otherwise combine the member endorsements for exactly the destinations.
    private static byte[]? CombineForDestinations(IReadOnlyList<string> members, IReadOnlyList<string> destinations,
        string localAci, byte[][] endorsements)
    {
        // Destinations are compared case-insensitively. The local id is dropped so it never counts
        // toward the set, even if the caller included it.
        var dest = new HashSet<string>(destinations, StringComparer.OrdinalIgnoreCase);
        dest.RemoveWhere(id => string.Equals(id, localAci, StringComparison.OrdinalIgnoreCase));
        if (dest.Count == 0) return null;

        var expectedCompact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in members)
            if (!string.Equals(member, localAci, StringComparison.OrdinalIgnoreCase))
                expectedCompact.Add(member);

        // Caps the per-member loop so it never reads past a short endorsements array. It also
        // keeps a trailing combined endorsement from being taken as a member's.
        var memberCount = Math.Min(endorsements.Length, members.Count);
        // The shortcut needs exactly one extra, non-empty trailing endorsement and a destination
        // set equal to every member except local. For example, with members A, B and self, 4
        // endorsements, and destinations B and A, endorsements[3] is returned.
        if (endorsements.Length == members.Count + 1
            && endorsements[^1].Length > 0
            && dest.Count == expectedCompact.Count
            && dest.SetEquals(expectedCompact))
        {
            return endorsements[^1];
        }

        var endorsementsToCombine = new List<byte[]>(dest.Count);
        // Endorsements line up with members by index. Empty entries are skipped rather than passed
        // to the combiner.
        for (int index = 0; index < memberCount; index++)
        {
            if (!dest.Contains(members[index])) continue;
            if (endorsements[index].Length > 0) endorsementsToCombine.Add(endorsements[index]);
        }
        return endorsementsToCombine.Count == 0 ? null : Combine(endorsementsToCombine);
    }

    private static unsafe byte[] Combine(IReadOnlyList<byte[]> endorsements)
    {
        // A single endorsement is returned as is, with no native call.
        if (endorsements.Count == 1) return endorsements[0];
        var handles = new GCHandle[endorsements.Count];
        var borrowed = new SignalBorrowedBuffer[endorsements.Count];
        try
        {
            for (int i = 0; i < endorsements.Count; i++)
            {
                // Each array is pinned with a GCHandle because the count is only known at run
                // time. Handles already allocated are freed in finally even if a later Alloc or
                // the native call throws.
                handles[i] = GCHandle.Alloc(endorsements[i], GCHandleType.Pinned);
                borrowed[i] = new SignalBorrowedBuffer { Base = handles[i].AddrOfPinnedObject(), Length = (nuint)endorsements[i].Length };
            }
            // The descriptor array is pinned as well, so the slice handed to native code stays at
            // a fixed address.
            fixed (SignalBorrowedBuffer* ptr = borrowed)
            {
                var arr = new SignalBorrowedSliceOfBuffers { Base = (IntPtr)ptr, Length = (nuint)borrowed.Length };
                SignalOwnedBuffer outBuf = default;
                LibSignalInterop.Check(LibSignalNative.GroupSendEndorsementCombine(out outBuf, arr));
                return LibSignalInterop.TakeBuffer(ref outBuf);
            }
        }
        finally { foreach (var h in handles) if (h.IsAllocated) h.Free(); }
    }

    private static unsafe byte[] ToToken(byte[] endorsement, byte[] secret289) =>
        LibSignalInterop.WithBorrowedBuffer(endorsement, buf =>
        {
            fixed (byte* secretPtr = secret289)
            {
                SignalOwnedBuffer outBuf = default;
                LibSignalInterop.Check(LibSignalNative.GroupSendEndorsementToToken(out outBuf, buf, (IntPtr)secretPtr));
                return LibSignalInterop.TakeBuffer(ref outBuf);
            }
        });

    private static byte[] ToFullToken(byte[] token, ulong expiration) =>
        LibSignalInterop.WithBorrowedBuffer(token, buf =>
        {
            SignalOwnedBuffer outBuf = default;
            LibSignalInterop.Check(LibSignalNative.GroupSendTokenToFullToken(out outBuf, buf, expiration));
            return LibSignalInterop.TakeBuffer(ref outBuf);
        });

    // Bytes and per-item lengths arrive as SEPARATE buffers in signal_bytestring_array;
    // free it here, once.
    private static byte[][] TakeBytestringArray(ref SignalBytestringArray array)
    {
        try
        {
            // The item count comes from the lengths buffer. A missing bytes or lengths pointer
            // gives an empty result.
            int count = (int)array.Lengths.Length;
            if (count <= 0 || array.Bytes.Base == IntPtr.Zero || array.Lengths.Base == IntPtr.Zero) return [];
            var lengths = new long[count];
            Marshal.Copy(array.Lengths.Base, lengths, 0, count);
            var result = new byte[count][];
            // Items sit back to back in the bytes buffer, so each starts where the previous one
            // ended. For example, lengths 3, 0, 5 give offsets 0, 3, 3.
            int offset = 0;
            for (int i = 0; i < count; i++)
            {
                int len = (int)lengths[i];
                result[i] = new byte[len];
                if (len > 0) Marshal.Copy(array.Bytes.Base + offset, result[i]!, 0, len);
                offset += len;
            }
            return result;
        }
        finally
        {
            // Runs on success and on every exception, and the caller's struct is then reset to
            // default so the ref no longer holds the freed pointers.
            LibSignalNative.FreeBytestringArray(array);
            array = default;
        }
    }
}
