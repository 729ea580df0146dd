namespace SignalCpf.Core.Util;

public static class MessageCopyText
{
    /// <summary>
    /// Plain text for clipboard (copy action). Prefers body; falls back to lightweight
    /// previews (contact, poll, attachment file name) when body is empty.
    /// </summary>
    public static string? ForClipboard(
        string? body,
        bool isDeleted = false,
        bool isViewOnce = false,
        string? sharedContactName = null,
        string? sharedContactNumber = null,
        string? pollQuestion = null,
        string? attachmentFileName = null)
    {
        // Deleted and view-once messages never yield clipboard text.
        if (isDeleted || isViewOnce)
        {
            return null;
        }

        // The first non-blank source wins, in this order: body, contact, poll, attachment name.
        if (!string.IsNullOrWhiteSpace(body))
        {
            return body.Trim();
        }

        // Name and number are joined by a space, skipping blank parts. A contact with only a
        // number yields just the number.
        var contactBits = string.Join(" ",
            new[] { sharedContactName, sharedContactNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (contactBits.Length > 0)
        {
            return contactBits;
        }

        if (!string.IsNullOrWhiteSpace(pollQuestion))
        {
            return pollQuestion.Trim();
        }

        if (!string.IsNullOrWhiteSpace(attachmentFileName))
        {
            return attachmentFileName.Trim();
        }

        return null;
    }
}
