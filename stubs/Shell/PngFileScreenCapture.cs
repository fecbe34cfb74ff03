// Stand-in for the desktop shell's screen capture (Win32 capture of the active monitor): the
// "screen" is a PNG file named by a setting, returned as the capture with its own dimensions.
using System.Buffers.Binary;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Screenshots;

namespace InterviewCopilot.Shell;

public sealed class PngFileScreenCapture : IScreenCaptureService
{
    private static readonly byte[] PngSignature = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

    private readonly string? _pngPath;

    public PngFileScreenCapture(string? pngPath) => _pngPath = pngPath;

    /// <summary>Throws, as the interface says, while no screen file is configured or present.</summary>
    public async Task<Screenshot> CaptureActiveMonitorAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_pngPath) || !File.Exists(_pngPath))
            throw new InvalidOperationException("Screen capture is not configured: no screen image file");

        var png = await File.ReadAllBytesAsync(_pngPath, ct).ConfigureAwait(false);
        // The IHDR chunk follows the signature: width and height are its first two big-endian ints.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(PngSignature))
            throw new InvalidDataException($"{_pngPath} is not a PNG file");
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16, 4));
        var height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20, 4));
        return new Screenshot(Guid.NewGuid(), png, width, height, ImageTokenEstimator.Estimate(width, height), DateTimeOffset.UtcNow);
    }
}
