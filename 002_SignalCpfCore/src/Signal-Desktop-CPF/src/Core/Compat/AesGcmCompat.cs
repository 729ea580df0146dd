/*
 * Creates an AesGcm cipher from a key with a caller-chosen tag size in bytes.
 */
using System;
using System.Security.Cryptography;

namespace SignalCpf.Core.Compat;

internal static class AesGcmCompat
{
    public static AesGcm Create(ReadOnlySpan<byte> key, int tagSizeInBytes) => new(key, tagSizeInBytes);
}
