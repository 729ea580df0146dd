/*
 * Wraps one attachment as a media gallery cell. An image preview is decoded once, in the
 * constructor, from the local file. Open and show-in-folder hand paths to the shell, and the copy
 * action puts the sender's service id on the clipboard.
 */
using System.Diagnostics;
using CPF.Drawing;
using SignalCpf.Core.Models;

namespace SignalCpf.Controls.ViewModels;

/// <summary>会话媒体库的一格（MediaGalleryListItem 的 DataContext）：一个附件，月份的第一格带月份标题。</summary>
public sealed class MediaGalleryItemViewModel : IMediaGalleryItemActions
{
    public MediaGalleryItemViewModel(AttachmentInfo attachment, bool showMonthHeader)
    {
        Attachment = attachment;
        ShowMonthHeader = showMonthHeader;
        // Only image content types whose local file exists get a preview. An IOException while
        // reading leaves it null, so HasPreviewImage is false.
        if (IsImage && File.Exists(attachment.LocalPath))
        {
            try { PreviewImage = Image.FromFile(attachment.LocalPath); }
            catch (IOException) { PreviewImage = null; }
        }
    }

    public AttachmentInfo Attachment { get; }
    public bool ShowMonthHeader { get; }
    /// <summary>
    /// The sent time is converted to local time and formatted as year and month for the header.
    /// </summary>
    public string MonthLabel => DateTimeOffset.FromUnixTimeMilliseconds(Attachment.SentAtMs).ToLocalTime().ToString("yyyy年M月");
    public bool IsImage => Attachment.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The cell counts as a GIF if the attachment is flagged as one or its type is image/gif,
    /// compared ignoring case.
    /// </summary>
    public bool IsGif => Attachment.IsGif || Attachment.ContentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase);
    public Image? PreviewImage { get; }
    public bool HasPreviewImage => PreviewImage is not null;
    public string Label => Attachment.FileName;

    /// <summary>媒体库里不显示发送者的用户名，复制发送者的 service id。</summary>
    public Action CopySenderUsername => () =>
    {
        if (!string.IsNullOrEmpty(Attachment.SenderServiceId))
            CPF.Input.Clipboard.SetData((CPF.Input.DataFormat.Text, Attachment.SenderServiceId));
    };

    public void Open() => Start(Attachment.LocalPath);

    public void ShowInFolder() => Start(Path.GetDirectoryName(Attachment.LocalPath));

    private static void Start(string? path)
    {
        // A null, empty or nonexistent path does nothing. Directories pass the check so that
        // ShowInFolder can open the folder.
        if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path)))
            return;
        // Shell execute opens the path with its associated program. A Win32Exception, for example
        // when no program is associated, is ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
