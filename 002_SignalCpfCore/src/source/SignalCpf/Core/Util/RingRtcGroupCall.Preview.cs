/*
 * Throttles preview frames separately for the local and remote directions, letting at most one
 * through per 200 ms.
 */
namespace SignalCpf.Core.Util;

internal sealed partial class RingRtcGroupCall
{
    /// <summary>预览 JPEG 每个方向最多每 200 ms 发一次。</summary>
    private const int PreviewIntervalMs = 200;

    private bool ShouldEmitPreview(bool local)
    {
        var now = Environment.TickCount;
        lock (_gate)
        {
            // A ref to the matching timestamp lets one path test and update either direction under
            // _gate.
            ref var last = ref local ? ref _lastLocalPreviewMs : ref _lastRemotePreviewMs;
            // Unchecked subtraction keeps the elapsed time correct when TickCount wraps from
            // int.MaxValue to negative.
            if (unchecked(now - last) < PreviewIntervalMs) return false;
            last = now;
            return true;
        }
    }
}
