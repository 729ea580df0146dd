/*
 * Builds a Guid from raw bytes, with bigEndian choosing how the bytes are ordered.
 */
using System;

namespace SignalCpf.Core.Compat;

internal static class GuidCompat
{
    public static Guid FromBytes(ReadOnlySpan<byte> bytes, bool bigEndian) => new(bytes, bigEndian);
}
