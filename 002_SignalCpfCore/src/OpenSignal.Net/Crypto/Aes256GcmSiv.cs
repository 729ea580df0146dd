/*
 * Wraps the BouncyCastle GCM-SIV mode over AES with a 128-bit tag, so callers get one-shot seal
 * and open on whole arrays. Both go through Run, which builds a fresh cipher on each call. Open
 * turns a failed authentication into null instead of an exception.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace SignalCpf.Net.Crypto;

/// <summary>AES-256-GCM-SIV（RFC 8452，BouncyCastle）：密文 ‖ tag(16)。</summary>
public static class Aes256GcmSiv
{
    public static byte[] Seal(byte[] key, ReadOnlySpan<byte> nonce, byte[] plaintext) =>
        Run(true, key, nonce, plaintext)!;

    /// <summary>解密并认证；失败返回 null。</summary>
    public static byte[]? Open(byte[] key, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext)
    {
        try
        {
            return Run(false, key, nonce, ciphertext.ToArray());
        }
        catch (InvalidCipherTextException)
        {
            return null;
        }
    }

    private static byte[] Run(bool encrypt, byte[] key, ReadOnlySpan<byte> nonce, byte[] input)
    {
        var cipher = new GcmSivBlockCipher(AesUtilities.CreateEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce.ToArray()));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var len = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        len += cipher.DoFinal(output, len);
        // GetOutputSize gives an upper bound. When fewer bytes were written, the result is cut to
        // the written length; otherwise the buffer is returned as is.
        return len == output.Length ? output : output[..len];
    }
}
