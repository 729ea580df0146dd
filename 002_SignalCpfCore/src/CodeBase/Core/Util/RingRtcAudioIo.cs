/*
 * Moves 16-bit mono PCM between the caller and the Windows waveIn/waveOut devices, or fakes a
 * silent microphone on other platforms. TryStart picks a device rate, and TryOpen queues native
 * capture buffers and starts two background pump threads. The capture pump turns finished buffers
 * into 20 ms frames raised through Captured, and the play pump drains frames queued by Play into
 * newly allocated output buffers. Play and the play pump share a queue guarded by _gate, and both
 * pumps loop only while _running is set. Dispose stops the pumps before closing the devices and
 * freeing the native buffers.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace SignalCpf.Core.Util;

/// <summary>
/// Real-audio backend for Windows using the waveIn/waveOut APIs.
/// Event-driven pump threads copy PCM between managed frames and native wave
/// buffers; captured 20 ms frames are raised through the Captured event.
/// </summary>
internal sealed class RingRtcAudioIo : IDisposable
{
    // 非 Windows 没有 waveIn/waveOut：麦克风每 20 ms 给一帧静音，扬声器丢弃播放的帧
    private Timer? _silence;

    /// <summary>
    /// WaveMapper lets the system pick the device, CallbackEvent makes the device signal an event
    /// handle when a buffer completes, and WhdrDone is the header flag bit it sets then.
    /// </summary>
    private const uint WaveMapper = 0xFFFFFFFF;
    private const uint CallbackEvent = 0x00050000;
    private const uint WhdrDone = 0x00000001;
    private const int Bits = 16;
    private const int Channels = 1;
    /// <summary>
    /// Four capture buffers stay queued with the device; once eight output buffers are in flight,
    /// WriteOut tries to reclaim finished ones first.
    /// </summary>
    private const int BufferCount = 4;
    private const int PlayBufferCount = 8;

    private readonly int _rate;
    private readonly int _frameBytes;
    private nint _waveIn;
    private nint _waveOut;
    private nint _inEvent;
    private nint _outEvent;
    private Thread? _inPump;
    private Thread? _outPump;
    /// <summary>
    /// Guards only _playQueue, which Play fills from the caller's thread and PlayPump drains.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Capture buffers live as long as the device and are re-queued after each use; output buffers
    /// are allocated per frame and removed once the device marks them done.
    /// </summary>
    private readonly System.Collections.Generic.List<NativeBuf> _inBufs = new();
    private readonly System.Collections.Generic.List<NativeBuf> _outBufs = new();
    private readonly System.Collections.Generic.Queue<short[]> _playQueue = new();
    /// <summary>
    /// Holds captured bytes that do not yet make a whole frame, carried over between device
    /// buffers.
    /// </summary>
    private readonly MemoryStream _captureLeftover = new();
    /// <summary>
    /// Volatile so the pump threads see Dispose clear it without taking a lock.
    /// </summary>
    private volatile bool _running;
    private bool _disposed;

    private RingRtcAudioIo(int rate)
    {
        _rate = rate;
        // One 20 ms frame of 16-bit mono is rate / 50 samples of two bytes each, e.g. 16000 / 50 *
        // 2 = 640 bytes.
        _frameBytes = rate / 50 * 2;
    }

    public int SampleRate => _rate;

    /// <summary>
    /// Off Windows this returns a silent instance; otherwise it tries the codec rate, then 16 kHz,
    /// disposing each instance that fails to open so its handles and buffers are released, and
    /// returns null if neither opens.
    /// </summary>
    public static RingRtcAudioIo? TryStart()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return StartSilent();

        foreach (var rate in new[] { RingRtcOpusCodec.SampleRate, 16000 })
        {
            var io = new RingRtcAudioIo(rate);
            if (io.TryOpen()) return io;
            io.Dispose();
        }
        return null;
    }

    public event Action<short[]>? Captured;

    private static RingRtcAudioIo StartSilent()
    {
        var io = new RingRtcAudioIo(RingRtcOpusCodec.SampleRate) { _running = true };
        // Fires every 20 ms with a zeroed frame of the codec's frame length until Dispose clears
        // _running and disposes the timer.
        io._silence = new Timer(_ => { if (io._running) io.Captured?.Invoke(new short[RingRtcOpusCodec.FrameSamples]); }, null, 20, 20);
        return io;
    }

    public void Play(short[] pcm)
    {
        // Silent instances ignore playback, as do null or empty frames.
        if (pcm == null || pcm.Length <= 0 || _silence != null) return;

        // A device opened at 16 kHz gets 48 kHz frames (960 samples) downsampled 3x.
        short[] output = pcm;
        if (_rate == 16000 && pcm.Length == RingRtcOpusCodec.FrameSamples)
            output = Downsample3(pcm.AsSpan());

        lock (_gate)
        {
            // Bounds the backlog: with more than 25 frames waiting, the oldest is dropped first,
            // so at most 26 are queued.
            if (_playQueue.Count > 25) _playQueue.Dequeue();
            _playQueue.Enqueue(output);
        }
        // Wakes the play pump early instead of letting it finish its 20 ms wait.
        if (_outEvent != IntPtr.Zero) SetEvent(_outEvent);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Clearing _running and signalling both events lets each pump leave its wait and exit;
        // they are joined before the devices close so neither touches buffers being freed.
        _running = false;
        _silence?.Dispose();
        if (_inEvent != IntPtr.Zero) SetEvent(_inEvent);
        if (_outEvent != IntPtr.Zero) SetEvent(_outEvent);
        try
        {
            _inPump?.Join(500);
            _outPump?.Join(500);
        }
        catch { }
        CloseWaveIn();
        CloseWaveOut();
        if (_inEvent != IntPtr.Zero) CloseHandle(_inEvent);
        if (_outEvent != IntPtr.Zero) CloseHandle(_outEvent);
        _inEvent = IntPtr.Zero;
        _outEvent = IntPtr.Zero;
    }

    private bool TryOpen()
    {
        var fmt = Format(_rate);
        // Auto-reset, initially unsignalled events; if any step of TryOpen fails, the handles and
        // buffers made so far are released by Dispose.
        _inEvent = CreateEventW(IntPtr.Zero, false, false, null);
        _outEvent = CreateEventW(IntPtr.Zero, false, false, null);
        if (_inEvent == IntPtr.Zero || _outEvent == IntPtr.Zero) return false;

        if (waveInOpen(out _waveIn, WaveMapper, ref fmt, _inEvent, IntPtr.Zero, CallbackEvent) != 0)
            return false;
        if (waveOutOpen(out _waveOut, WaveMapper, ref fmt, _outEvent, IntPtr.Zero, CallbackEvent) != 0)
            return false;

        var hdrSize = Marshal.SizeOf<WaveHdr>();
        // Every capture buffer is queued before recording starts so the device always has
        // somewhere to write.
        for (var i = 0; i < BufferCount; i++)
        {
            if (!PrepareIn(hdrSize)) return false;
        }

        _running = true;
        _inPump = new Thread(CapturePump) { IsBackground = true, Name = "ringrtc-wavein" };
        _outPump = new Thread(PlayPump) { IsBackground = true, Name = "ringrtc-waveout" };
        // Pumps start before waveInStart so no completed buffer goes unnoticed; if waveInStart
        // fails, TryStart disposes the instance, which stops them.
        _inPump.Start();
        _outPump.Start();
        return waveInStart(_waveIn) == 0;
    }

    private bool PrepareIn(int hdrSize)
    {
        var data = Marshal.AllocHGlobal(_frameBytes);
        var hdr = Marshal.AllocHGlobal(hdrSize);
        // The header is copied to native memory because the device reads and updates it there;
        // each capture buffer holds exactly one frame.
        var wh = new WaveHdr { lpData = data, dwBufferLength = (uint)_frameBytes };
        Marshal.StructureToPtr(wh, hdr, false);
        if (waveInPrepareHeader(_waveIn, hdr, (uint)hdrSize) != 0) return false;
        if (waveInAddBuffer(_waveIn, hdr, (uint)hdrSize) != 0) return false;
        _inBufs.Add(new NativeBuf(hdr, data, _frameBytes));
        return true;
    }

    private void CapturePump()
    {
        var hdrSize = (uint)Marshal.SizeOf<WaveHdr>();
        while (_running)
        {
            // The 50 ms timeout means a missed signal or a stop request is still noticed; the wait
            // result is ignored and every buffer is checked for the done flag.
            WaitForSingleObject(_inEvent, 50);
            if (!_running) break;
            foreach (var b in _inBufs)
            {
                var wh = Marshal.PtrToStructure<WaveHdr>(b.Header);
                if ((wh.dwFlags & WhdrDone) == 0)
                    continue;
                if (wh.dwBytesRecorded == 0)
                    continue;
                var bytes = new byte[(int)wh.dwBytesRecorded];
                Marshal.Copy(wh.lpData, bytes, 0, bytes.Length);
                EmitCaptured(bytes);
                // Clearing the done flag and recorded count before re-adding hands the buffer back
                // to the device for reuse.
                wh.dwFlags &= ~WhdrDone;
                wh.dwBytesRecorded = 0;
                Marshal.StructureToPtr(wh, b.Header, false);
                waveInAddBuffer(_waveIn, b.Header, hdrSize);
            }
        }
    }

    private void PlayPump()
    {
        var hdrSize = (uint)Marshal.SizeOf<WaveHdr>();
        while (_running)
        {
            // Frees output buffers the device has finished with before writing more.
            RecycleOut(hdrSize);
            short[]? pcm = null;
            lock (_gate)
            {
                if (_playQueue.Count > 0) pcm = _playQueue.Dequeue();
            }
            if (pcm is null)
            {
                // Nothing queued: idle on the OUT DONE event (recycle runs on wakeup).
                WaitForSingleObject(_outEvent, 20);
                continue;
            }
            WriteOut(pcm, hdrSize);
        }
    }

    private void RecycleOut(uint hdrSize)
    {
        // Walks backward so RemoveAt does not shift entries still to be visited.
        for (var i = _outBufs.Count - 1; i >= 0; i--)
        {
            var b = _outBufs[i];
            var wh = Marshal.PtrToStructure<WaveHdr>(b.Header);
            if ((wh.dwFlags & WhdrDone) == 0)
                continue;
            waveOutUnprepareHeader(_waveOut, b.Header, hdrSize);
            Marshal.FreeHGlobal(b.Header);
            Marshal.FreeHGlobal(b.Data);
            _outBufs.RemoveAt(i);
        }
    }

    private void WriteOut(short[] pcm, uint hdrSize)
    {
        // A new buffer is still written even if none of the outstanding ones were done.
        if (_outBufs.Count >= PlayBufferCount)
            RecycleOut(hdrSize);

        // Each frame gets its own native copy because the device keeps reading that memory after
        // waveOutWrite returns; on failure the frame is dropped and its memory freed.
        var bytes = new byte[pcm.Length * 2];
        Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
        var data = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, data, bytes.Length);
        var hdr = Marshal.AllocHGlobal(Marshal.SizeOf<WaveHdr>());
        var wh = new WaveHdr { lpData = data, dwBufferLength = (uint)bytes.Length };
        Marshal.StructureToPtr(wh, hdr, false);
        if (waveOutPrepareHeader(_waveOut, hdr, hdrSize) != 0 ||
            waveOutWrite(_waveOut, hdr, hdrSize) != 0)
        {
            Marshal.FreeHGlobal(hdr);
            Marshal.FreeHGlobal(data);
            return;
        }
        _outBufs.Add(new NativeBuf(hdr, data, bytes.Length));
    }

    private void EmitCaptured(byte[] bytes)
    {
        _captureLeftover.Write(bytes, 0, bytes.Length);
        // GetBuffer exposes the backing array, which may be longer than the data, so only Length
        // bytes count. At 16 kHz, 1000 bytes give one 640-byte frame and leave 360 for the next
        // call.
        var buffer = _captureLeftover.GetBuffer();
        var length = (int)_captureLeftover.Length;
        var offset = 0;

        while (offset + _frameBytes <= length)
        {
            var frame = new short[_frameBytes / 2];
            Buffer.BlockCopy(buffer, offset, frame, 0, _frameBytes);
            offset += _frameBytes;

            // Frames from a 16 kHz device are tripled in length, so 320 samples become 960.
            Captured?.Invoke(_rate == 16000 ? Upsample3(frame.AsSpan()) : frame);
        }

        var remaining = length - offset;
        if (remaining > 0)
        {
            // The tail is copied out before the reset because it sits in the same backing array
            // the stream writes into again.
            var leftover = new byte[remaining];
            Buffer.BlockCopy(buffer, offset, leftover, 0, remaining);
            _captureLeftover.SetLength(0);
            _captureLeftover.Write(leftover, 0, leftover.Length);
        }
        else
        {
            _captureLeftover.SetLength(0);
        }
    }

    private void CloseWaveIn()
    {
        if (_waveIn == IntPtr.Zero) return;
        // Stop and reset make the device hand back queued buffers so they can be unprepared and
        // freed.
        waveInStop(_waveIn);
        waveInReset(_waveIn);
        var hdrSize = (uint)Marshal.SizeOf<WaveHdr>();
        foreach (var b in _inBufs)
        {
            waveInUnprepareHeader(_waveIn, b.Header, hdrSize);
            Marshal.FreeHGlobal(b.Header);
            Marshal.FreeHGlobal(b.Data);
        }
        _inBufs.Clear();
        waveInClose(_waveIn);
        _waveIn = IntPtr.Zero;
    }

    private void CloseWaveOut()
    {
        if (_waveOut == IntPtr.Zero) return;
        // Reset ends playback and returns pending buffers before they are unprepared and freed.
        waveOutReset(_waveOut);
        var hdrSize = (uint)Marshal.SizeOf<WaveHdr>();
        foreach (var b in _outBufs)
        {
            waveOutUnprepareHeader(_waveOut, b.Header, hdrSize);
            Marshal.FreeHGlobal(b.Header);
            Marshal.FreeHGlobal(b.Data);
        }
        _outBufs.Clear();
        waveOutClose(_waveOut);
        _waveOut = IntPtr.Zero;
    }

    internal static short[] Upsample3(ReadOnlySpan<short> src)
    {
        // Repeats each sample three times without interpolation: [1, 2] becomes [1, 1, 1, 2, 2,
        // 2].
        var dest = new short[src.Length * 3];
        for (var i = 0; i < src.Length; i++)
        {
            var s = src[i];
            var o = i * 3;
            dest[o] = s;
            dest[o + 1] = s;
            dest[o + 2] = s;
        }
        return dest;
    }

    internal static short[] Downsample3(ReadOnlySpan<short> src)
    {
        // Averages each group of three in int arithmetic, so the sum cannot overflow a short;
        // samples past the last full group are dropped. Example: [3, 6, 9, 4] gives [6].
        var n = src.Length / 3;
        var dest = new short[n];
        for (var i = 0; i < n; i++)
        {
            var o = i * 3;
            dest[i] = (short)((src[o] + src[o + 1] + src[o + 2]) / 3);
        }
        return dest;
    }

    private static WaveFormatEx Format(int rate)
    {
        // Uncompressed PCM; at 16000 Hz, 16-bit mono gives a block align of 2 bytes and 32000
        // bytes per second.
        return new WaveFormatEx
        {
            wFormatTag = 1,
            nChannels = Channels,
            nSamplesPerSec = (uint)rate,
            nAvgBytesPerSec = (uint)(rate * Channels * (Bits / 8)),
            nBlockAlign = (ushort)(Channels * (Bits / 8)),
            wBitsPerSample = Bits,
            cbSize = 0
        };
    }

    /// <summary>
    /// Sequential layouts mirror the native WAVEFORMATEX and WAVEHDR structures field by field so
    /// they can be passed to winmm.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHdr
    {
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    /// <summary>
    /// Pairs a header pointer with its data pointer so both are freed together.
    /// </summary>
    private readonly record struct NativeBuf(nint Header, nint Data, int Bytes);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateEventW(nint attr, bool bManualReset, bool bInitialState,
        string? name);

    [DllImport("kernel32.dll")]
    private static extern bool SetEvent(nint hEvent);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint handle, uint ms);

    /// <summary>
    /// winmm functions return zero on success, which is what the checked calls here test for.
    /// </summary>
    [DllImport("winmm.dll")]
    private static extern int waveInOpen(out nint phwi, uint uDeviceID,
        ref WaveFormatEx lpFormat, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern int waveInPrepareHeader(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInUnprepareHeader(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInAddBuffer(nint hwi, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveInStart(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInStop(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInReset(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveInClose(nint hwi);

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint phwo, uint uDeviceID,
        ref WaveFormatEx lpFormat, nint dwCallback, nint dwInstance, uint fdwOpen);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint hwo, nint pwh, uint cbwh);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint hwo);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint hwo);
}
