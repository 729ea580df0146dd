/*
 * Screen capture source that, from creation until Dispose, raises Captured with
 * RingRtcVideoIo.BlackFrame on a timer every FrameIntervalMs. TryStart always creates one.
 */
namespace SignalCpf.Core.Util;

/// <summary>通话的屏幕共享采集。这里不抓屏：一个简单的替身，开着时每 66 ms 给出一帧 640×480 的黑帧。</summary>
internal sealed class RingRtcScreenIo : IDisposable
{
    private readonly Timer _timer;

    private RingRtcScreenIo() => _timer = new Timer(_ => Captured?.Invoke(RingRtcVideoIo.BlackFrame()), null, RingRtcVideoIo.FrameIntervalMs, RingRtcVideoIo.FrameIntervalMs);

    public event Action<RingRtcVideoFrame>? Captured;

    public static RingRtcScreenIo? TryStart() => new();

    public void Dispose() => _timer.Dispose();
}
