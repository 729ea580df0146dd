/*
 * Holds the pure logic for the onboarding stories posted under a fixed author id. It recognizes
 * that author, decides which sync action to take and when to delete a story for its expiry, and
 * picks a locale's image list. `TryParseManifest` produces the language map that `PickFiles`
 * reads. The chosen file names, combined with the manifest version, form the image paths in
 * `ImagePath`. Stored slide timestamps are kept as a comma-separated string through
 * `EncodeTimestamps` and `DecodeTimestamps`, and `CreateImageSlide` synthesizes a local
 * `StoryItem` per image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Google.Protobuf;
using Belvevio;
using SignalCpf.Core.Models;

namespace SignalCpf.Core.Util;

/// <summary>
/// 引导 Stories 协议解析；下载在 Shell，可单测的纯逻辑在此。
/// </summary>
public static class StoryOnboardingWire
{
    /// <summary>
    /// This fixed author id is used for every synthesized slide and is the value that `IsSignal`
    /// compares against.
    /// </summary>
    public const string SignalAci = "11111111-1111-4111-8111-111111111111";

    public const string DisplayName = "Signal";
    public const string OfficialResourcesUrl = "https://updates2.signal.org";
    public const string ManifestPath = "dynamic/desktop/stories/onboarding/manifest.json";

    /// <summary>过期时间超出当前 48h 以上视为无效，立即删除</summary>
    public const long RepairHorizonMs = 48 * 60 * 60 * 1000;

    /// <summary>
    /// The comparison trims the input and ignores case, so upper-case or padded forms of the id
    /// still match.
    /// </summary>
    public static bool IsSignal(string? serviceId) =>
        !string.IsNullOrWhiteSpace(serviceId)
        && string.Equals(serviceId.Trim(), SignalAci, StringComparison.OrdinalIgnoreCase);

    public static string? DisplayTitle(string? authorServiceId) => IsSignal(authorServiceId) ? DisplayName : null;

    /// <summary>
    /// Not viewed with no stored ids gives Download. Not viewed with stored ids gives None. Viewed
    /// with stored ids gives `DeleteIfExpired`. Viewed with no ids gives None.
    /// </summary>
    public static SyncAction Next(bool hasViewed, bool hasExistingIds)
    {
        if (!hasViewed)
        {
            return hasExistingIds ? SyncAction.None : SyncAction.Download;
        }

        return hasExistingIds ? SyncAction.DeleteIfExpired : SyncAction.None;
    }

    /// <summary>
    /// A story is deleted when its expiry is unset (0 or less), already reached, or more than the
    /// horizon ahead. With now = 1,000,000, an expiry of 1,000,000 or 173,800,001 deletes, while
    /// 87,400,000 keeps.
    /// </summary>
    public static bool ShouldDeleteNow(long expiresAtMs, long nowMs)
    {
        if (expiresAtMs <= 0)
        {
            return true;
        }

        if (expiresAtMs <= nowMs)
        {
            return true;
        }

        return expiresAtMs > nowMs + RepairHorizonMs;
    }

    /// <summary>官方帖不发已读回执</summary>
    public static bool ShouldSendViewed(string? authorServiceId) => !IsSignal(authorServiceId);

    /// <summary>JPEG SOI 校验</summary>
    public static bool IsJpeg(ReadOnlySpan<byte> data) =>
        data.Length >= 32 && data[0] == 0xFF && data[1] == 0xD8;

    /// <summary>
    /// The version and file name are trimmed and ".jpg" is appended. `ImagePath` strips trailing
    /// slashes from the base, so "base/" with version "v1" and name "a" gives
    /// "base/static/desktop/stories/onboarding/v1/a.jpg".
    /// </summary>
    public static string ImageRelativePath(string version, string fileName) =>
        "static/desktop/stories/onboarding/" + version.Trim() + "/" + fileName.Trim() + ".jpg";

    public static string ImagePath(string resourcesUrl, string version, string fileName) =>
        resourcesUrl.TrimEnd('/') + "/" + ImageRelativePath(version, fileName);

    /// <summary>按 locale 选文件列表：完整 locale → 语言前缀 → <c>en</c>；空则空列表。</summary>
    public static IReadOnlyList<string> PickFiles(
        IReadOnlyDictionary<string, IReadOnlyList<string>> languages,
        string? locale)
    {
        if (languages.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Key matching follows the passed dictionary's comparer; maps from `TryParseManifest`
        // ignore case. Lists that are present but empty fall through to the next step.
        if (!string.IsNullOrWhiteSpace(locale)
            && languages.TryGetValue(locale.Trim(), out var exact)
            && exact.Count > 0)
        {
            return exact;
        }

        // The prefix is the text before the first '-', so "zh-CN" tries "zh". A dash at position
        // 0, or no dash, skips this step.
        var dash = locale?.IndexOf('-', StringComparison.Ordinal) ?? -1;
        if (dash > 0
            && languages.TryGetValue(locale![..dash], out var prefix)
            && prefix.Count > 0)
        {
            return prefix;
        }

        return languages.TryGetValue("en", out var en) ? en : Array.Empty<string>();
    }

    public static string EncodeTimestamps(IReadOnlyList<long> timestamps)
    {
        if (timestamps.Count == 0)
        {
            return "";
        }

        // Values are written in invariant culture, joined by commas with no spaces.
        return string.Join(",", timestamps.Select(t => t.ToString(CultureInfo.InvariantCulture)));
    }

    public static IReadOnlyList<long> DecodeTimestamps(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<long>();
        }

        var list = new List<long>();
        // Non-numeric and non-positive entries are skipped, while order and duplicates are kept.
        // For example, "5, x,-3,,7" gives [5, 7].
        foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ts)
                && ts > 0)
            {
                list.Add(ts);
            }
        }

        return list;
    }

    /// <summary>
    /// 解析 manifest.json；格式不符则返 false（调用方保留旧缓存）。
    /// </summary>
    public static bool TryParseManifest(
        string? json,
        out string version,
        out IReadOnlyDictionary<string, IReadOnlyList<string>> languages)
    {
        // The out values are set first, so every false return leaves an empty map. The version is
        // also empty unless a later check fails after it was read.
        version = "";
        languages = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!doc.RootElement.TryGetProperty("version", out var vEl)
                || vEl.ValueKind != JsonValueKind.String
                || string.IsNullOrWhiteSpace(vEl.GetString()))
            {
                return false;
            }

            // The version must be a non-blank string and is stored trimmed.
            version = vEl.GetString()!.Trim();

            if (!doc.RootElement.TryGetProperty("languages", out var langEl)
                || langEl.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
            // Non-array language values are skipped, and so are non-string or blank entries. A
            // language left with no files is left out, and if no language remains, the whole
            // manifest is rejected.
            foreach (var prop in langEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                var files = new List<string>();
                foreach (var f in prop.Value.EnumerateArray())
                {
                    if (f.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(f.GetString()))
                    {
                        files.Add(f.GetString()!.Trim());
                    }
                }

                if (files.Count > 0)
                {
                    map[prop.Name] = files;
                }
            }

            if (map.Count == 0)
            {
                return false;
            }

            languages = map;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>合成引导帖（本地图片）。</summary>
    public static StoryItem CreateImageSlide(long timestampMs, string localPath, uint size)
    {
        // The synthesized pointer carries only a content type and size, with no key or identifier.
        // Its image is found through `LocalPath` instead, and replies are disabled.
        var story = new StoryMessage
        {
            AllowsReplies = false,
            FileAttachment = new AttachmentPointer
            {
                ContentType = "image/jpeg",
                Size = size
            }
        };
        // The expiry is passed as 0, and the preview uses the same image label that
        // `StoryMessageWire.Preview` gives image stories.
        return new StoryItem(
            SignalAci,
            timestampMs,
            0,
            false,
            IsGroup: false,
            ConversationId: SignalAci,
            Preview: "图片",
            AllowsReplies: false,
            Payload: story.ToByteArray(),
            LocalPath: localPath);
    }

    /// <summary>
    /// These are the actions that `Next` returns.
    /// </summary>
    public enum SyncAction
    {
        None,
        Download,
        DeleteIfExpired
    }
}
