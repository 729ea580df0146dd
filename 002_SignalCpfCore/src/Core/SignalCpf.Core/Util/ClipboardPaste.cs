namespace SignalCpf.Core.Util;

/// <summary>
/// Composer clipboard paste policy.
///
/// A clipboard image is staged as media preview only when no plain text is present;
/// when both are present, the text wins.
/// </summary>
public static class ClipboardPaste
{
    /// <summary>
    /// With both image and text, the text is pasted and the image is ignored.
    /// </summary>
    public static bool ShouldSendImage(bool hasImage, bool hasText) => hasImage && !hasText;

    /// <summary>Any pasted files go to staged preview.</summary>
    public static bool ShouldSendFiles(bool hasFiles) => hasFiles;
}
