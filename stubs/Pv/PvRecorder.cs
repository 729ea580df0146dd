// 替身（stand-in）：Picovoice 的 PvRecorder 麦克风录音；没有声卡，录音时按 16 kHz 的节拍交出静音帧（全零）。只有 005_TransApp 调用的成员。
using System.Diagnostics;

namespace Pv
{
    public class PvRecorder : IDisposable
    {
        private const int SampleRate = 16000;
        private readonly int frameLength;
        private readonly Stopwatch clock = new();
        private long frames;

        private PvRecorder(int frameLength) => this.frameLength = frameLength;

        public static PvRecorder Create(int frameLength, int deviceIndex = -1, int bufferedFramesCount = 50)
        {
            if (frameLength <= 0 || deviceIndex < -1 || bufferedFramesCount <= 0)
            {
                throw new ArgumentException("Invalid PvRecorder arguments");
            }
            return new PvRecorder(frameLength);
        }

        public void Start()
        {
            frames = 0;
            clock.Restart();
        }

        public void Stop() => clock.Reset();

        // 和真的设备一样，一帧要等它录满（frameLength / 16000 秒）才交出
        public short[] Read()
        {
            if (!clock.IsRunning)
            {
                throw new InvalidOperationException("PvRecorder is not recording");
            }
            var wait = TimeSpan.FromSeconds((double)++frames * frameLength / SampleRate) - clock.Elapsed;
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
            // Returns a frame of zeros, not microphone samples as Picovoice's PvRecorder does, and
            // deviceIndex selects no real device.
            return new short[frameLength];
        }

        public void Dispose() => Stop();
    }
}
