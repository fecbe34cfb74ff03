using System.Text.Json;

namespace InterviewCopilot.Core;

/// <summary>
/// The JSON files the stores keep: read back as null when absent, written through a side file
/// that is moved over the target, so a failed write leaves the previous file whole.
/// </summary>
internal static class JsonFile
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken ct)
    {
        if (!File.Exists(path)) return default;
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, ct).ConfigureAwait(false);
    }

    public static async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, JsonSerializer.SerializeToUtf8Bytes(value, Options), ct).ConfigureAwait(false);
        File.Move(tmp, path, overwrite: true);
    }
}
