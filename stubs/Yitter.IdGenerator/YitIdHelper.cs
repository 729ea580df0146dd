// 替身（stand-in）：Yitter.IdGenerator 的雪花 ID 生成器，NuGet 不提供；只有 IdGeneratorUtil 调用的成员。
namespace Yitter.IdGenerator
{
    public class IdGeneratorOptions
    {
        public IdGeneratorOptions(ushort workerId) { WorkerId = workerId; }
        public ushort WorkerId { get; set; }
        public byte WorkerIdBitLength { get; set; } = 6;
        public byte SeqBitLength { get; set; } = 6;
        public DateTime BaseTime { get; set; } = new DateTime(2020, 2, 20, 2, 20, 2, 20, DateTimeKind.Utc);
    }

    public static class YitIdHelper
    {
        private static IdGeneratorOptions _options = new IdGeneratorOptions(1);
        private static readonly object _lock = new object();
        private static long _lastTick = -1;
        private static long _sequence;

        public static void SetIdGenerator(IdGeneratorOptions options)
        {
            // The stub stores the options without checking them, unlike the Yitter library, which
            // builds a generator that throws on invalid settings such as a WorkerId too large for
            // WorkerIdBitLength.
            lock (_lock) { _options = options; }
        }

        // 时间戳（毫秒）| WorkerId | 序列号：同一进程内唯一且递增
        public static long NextId()
        {
            lock (_lock)
            {
                long tick = (long)(DateTime.UtcNow - _options.BaseTime).TotalMilliseconds;
                long maxSeq = (1L << _options.SeqBitLength) - 1;
                if (tick <= _lastTick)
                {
                    tick = _lastTick;
                    if (++_sequence > maxSeq) { tick++; _sequence = 0; }
                }
                else _sequence = 0;
                _lastTick = tick;
                int shift = _options.WorkerIdBitLength + _options.SeqBitLength;
                return (tick << shift) | ((long)_options.WorkerId << _options.SeqBitLength) | _sequence;
            }
        }
    }
}
