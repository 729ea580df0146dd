/*
 * Rate-limits preview JPEGs per call, with separate local and remote timestamps under the call's
 * lock. If the last emit was at 1000 ms, a check at 1150 fails and one at 1200 passes.
 */
namespace SignalCpf.Core.Util;

public sealed partial class RingRtcCsharpEngine
{
    /// <summary>预览 JPEG 每个方向最多每 200 ms 发一次。</summary>
    private const long PreviewIntervalMs = 200;

    private static bool ShouldEmitPreview(Call c, bool local)
    {
        var now = Environment.TickCount64;
        lock (c.Gate)
        {
            ref var last = ref local ? ref c.LastLocalPreviewMs : ref c.LastRemotePreviewMs;
            if (now - last < PreviewIntervalMs) return false;
            last = now;
            return true;
        }
    }
}
