/*
 * Decodes Base64 leniently and encodes it with optional padding. Decode strips whitespace, accepts
 * URL-safe '-' and '_', and restores missing '=' padding. Errors are FormatExceptions that name
 * the field when one is given and keep the library error as the inner exception.
 */
namespace SignalCpf.Core.Util;

/// <summary>信令协议字段常用 unpadded standard Base64，这里统一放宽解码。</summary>
public static class SignalBase64
{
    public static byte[] Decode(string? value, string? fieldName = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new FormatException(fieldName == null ? "Empty Base64 value" : $"Empty Base64 value for {fieldName}");

        var text = value.Trim();
        if (text.IndexOfAny(new[] { ' ', '\r', '\n', '\t' }) >= 0)
            text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());

        text = text.Replace('-', '+').Replace('_', '/');
        var mod = text.Length % 4;
        // A length of 1 mod 4 can never be valid. By contrast, 'AAE' (mod 3) is padded to 'AAE='
        // and decodes to 2 bytes.
        if (mod == 1)
            throw new FormatException(fieldName == null ? "Invalid Base64 length" : $"Invalid Base64 length for {fieldName}");
        if (mod > 0)
            text += new string('=', 4 - mod);

        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException ex)
        {
            throw new FormatException(fieldName == null ? ex.Message : $"Invalid Base64 for {fieldName}: {ex.Message}", ex);
        }
    }

    public static string Encode(ReadOnlySpan<byte> data, bool pad = true)
    {
        var text = Convert.ToBase64String(data);
        return pad ? text : text.TrimEnd('=');
    }
}
