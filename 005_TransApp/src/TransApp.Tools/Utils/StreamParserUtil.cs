/*
 * Collects incoming text in a buffer and extracts each complete triple-backtick block as a label
 * and a body, while keeping a copy of all text received. Parse and ParseAsync both append to the
 * same buffer and then drain ProcessBuffer. An unclosed block stays buffered until a later call
 * supplies its closing fence. The async form replays each body one character at a time.
 */
using System.Text;

namespace TransApp.Utils;

public class StreamParserUtil
{
    private readonly StringBuilder _buffer = new StringBuilder();
    /// <summary>
    /// Unlike _buffer, this is never trimmed when a block is consumed.
    /// </summary>
    private readonly StringBuilder _allContent = new StringBuilder();

    public string AllContent => _allContent.ToString();

    public async IAsyncEnumerable<(string label, IAsyncEnumerable<char> code)> ParseAsync(IAsyncEnumerable<string> stream)
    {
        await foreach (var chunk in stream)
        {
            if (string.IsNullOrEmpty(chunk)) continue;
            _buffer.Append(chunk);
            _allContent.Append(chunk);

            foreach (var (label, code) in ProcessBuffer())
            {
                yield return (label, ToCharStream(code));
            }
        }
    }

    // 同步版（如果不需要异步，可保留）
    public IEnumerable<(string label, string content)> Parse(string stream)
    {
        _buffer.Append(stream);
        _allContent.Append(stream);

        foreach (var (label, content) in ProcessBuffer())
        {
            yield return (label, content);
        }
    }

    IEnumerable<(string label, string code)> ProcessBuffer()
    {
        while (true)
        {
            string content = _buffer.ToString();

            int start = content.IndexOf("```", StringComparison.Ordinal);
            if (start < 0) break;

            // The search starts after the opening fence, so a lone fence ends the loop and leaves
            // the text waiting for more input.
            int end = content.IndexOf("```", start + 3, StringComparison.Ordinal);
            if (end < 0) break;

            var blockInner = content.Substring(start + 3, end - (start + 3)).Trim();

            SplitInner(blockInner, out string? label, out string? code);

            yield return (label, code);

            // This runs only when the consumer asks for the next item, and it also drops any text
            // before the block. For example, "ab```x```cd" gives start 2 and end 6, yields "x" and
            // leaves "cd".
            _buffer.Remove(0, end + 3);
        }
    }

    static void SplitInner(string inner, out string? label, out string? code)
    {
        inner = inner.Trim();
        if (inner.StartsWith("["))
        {
            int endIdx = inner.IndexOf(']');
            // The label must not be empty, so "[py]\nprint(1)" gives label "py" and code
            // "print(1)", while "[]" falls through to the first-line rule.
            if (endIdx > 1)
            {
                label = inner.Substring(1, endIdx - 1);
                code = inner.Substring(endIdx + 1).TrimStart('，', ' ', '\r', '\n');
                return;
            }
        }
        int nl = inner.IndexOf('\n');
        if (nl >= 0)
        {
            label = inner.Substring(0, nl).Trim();
            code = inner.Substring(nl + 1).Trim();
            return;
        }
        label = string.Empty;
        code = inner;
    }

    static async IAsyncEnumerable<char> ToCharStream(string code)
    {
        foreach (var c in code)
        {
            yield return c;
            await Task.Delay(10); // 模拟补全速度
        }
    }
}
