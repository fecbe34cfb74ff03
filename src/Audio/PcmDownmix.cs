/*
 * Converts raw interleaved audio bytes into mono float samples appended to a caller-owned list.
 * TryAppendMono picks a decoder by encoding and bit depth. Each decoder walks whole frames,
 * averages the channels, scales integers into roughly [-1, 1) and hands each sample to Emit, which
 * applies the optional low-pass filter before storing it.
 */
using NAudio.Wave;

namespace InterviewCopilot.Core.Audio;

internal static class PcmDownmix
{
    internal static bool TryAppendMono(
        List<float> dst,
        ReadOnlySpan<byte> raw,
        WaveFormatEncoding encoding,
        int bitsPerSample,
        int channels,
        AntiAliasLowPass? filter)
    {
        ArgumentNullException.ThrowIfNull(dst);
        // A channel count of zero or less is treated as one, so frame sizes stay positive and the
        // division by channels never divides by zero.
        var ch = Math.Max(channels, 1);

        if (encoding == WaveFormatEncoding.IeeeFloat && bitsPerSample == 32)
        {
            AppendIeeeFloat32(dst, raw, ch, filter);
            return true;
        }

        if (encoding == WaveFormatEncoding.Pcm)
        {
            switch (bitsPerSample)
            {
                case 16:
                    AppendPcm16(dst, raw, ch, filter);
                    return true;
                case 24:
                    AppendPcm24(dst, raw, ch, filter);
                    return true;
                case 32:
                    AppendPcm32(dst, raw, ch, filter);
                    return true;
            }
        }

        // Other formats, such as 8-bit PCM or 64-bit float, append nothing and return false so the
        // caller can decide how to handle them.
        return false;
    }

    private static void Emit(List<float> dst, float sample, AntiAliasLowPass? filter)
        => dst.Add(filter is null ? sample : filter.Process(sample));

    private static void AppendIeeeFloat32(List<float> dst, ReadOnlySpan<byte> raw, int channels, AntiAliasLowPass? filter)
    {
        var bytesPerFrame = channels * 4;
        // Trailing bytes that do not fill a whole frame are skipped and are not carried over to a
        // later call.
        for (var offset = 0; offset + bytesPerFrame <= raw.Length; offset += bytesPerFrame)
        {
            var mixed = 0f;
            for (var c = 0; c < channels; c++)
            {
                mixed += BitConverter.ToSingle(raw.Slice(offset + c * 4, 4));
            }

            Emit(dst, mixed / channels, filter);
        }
    }

    private static void AppendPcm16(List<float> dst, ReadOnlySpan<byte> raw, int channels, AntiAliasLowPass? filter)
    {
        var bytesPerFrame = channels * 2;
        for (var offset = 0; offset + bytesPerFrame <= raw.Length; offset += bytesPerFrame)
        {
            var sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var pos = offset + c * 2;
                // Bytes are read low byte first, and the short cast makes values above 0x7FFF
                // negative; for example, bytes 00 80 give -32768.
                var value = (short)(raw[pos] | (raw[pos + 1] << 8));
                sum += value;
            }

            // Dividing by 32768 maps the average into [-1, 1); for example, channels at 16384 and
            // 0 average to 8192, which gives 0.25.
            Emit(dst, sum / (float)channels / 32768f, filter);
        }
    }

    private static void AppendPcm24(List<float> dst, ReadOnlySpan<byte> raw, int channels, AntiAliasLowPass? filter)
    {
        var bytesPerFrame = channels * 3;
        for (var offset = 0; offset + bytesPerFrame <= raw.Length; offset += bytesPerFrame)
        {
            var sum = 0;
            for (var c = 0; c < channels; c++)
            {
                var pos = offset + c * 3;
                var value = raw[pos] | (raw[pos + 1] << 8) | (raw[pos + 2] << 16);
                // Sign-extends the 24-bit value: bytes FF FF FF build 0xFFFFFF, and subtracting
                // 2^24 leaves -1.
                if ((raw[pos + 2] & 0x80) != 0)
                {
                    value -= 1 << 24;
                }

                sum += value;
            }

            Emit(dst, sum / (float)channels / 8388608f, filter);
        }
    }

    private static void AppendPcm32(List<float> dst, ReadOnlySpan<byte> raw, int channels, AntiAliasLowPass? filter)
    {
        var bytesPerFrame = channels * 4;
        for (var offset = 0; offset + bytesPerFrame <= raw.Length; offset += bytesPerFrame)
        {
            // The sum is a long because two full-scale 32-bit channels would overflow an int.
            long sum = 0;
            for (var c = 0; c < channels; c++)
            {
                sum += BitConverter.ToInt32(raw.Slice(offset + c * 4, 4));
            }

            Emit(dst, sum / (float)channels / 2147483648f, filter);
        }
    }
}
