/*
 * Bundles a frame's pixel byte buffer with its width, height and row stride.
 */
namespace SignalCpf.Core.Util;

internal readonly record struct RingRtcVideoFrame(byte[] Bgra, int Width, int Height, int Stride);
