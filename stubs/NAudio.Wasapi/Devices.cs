// Stand-in for the NAudio.Wasapi package (Windows Core Audio / WASAPI) on machines without
// Windows audio. The "devices" are WAV files named by environment variables: the default capture
// endpoint (the microphone) is MicrophoneVariable, the default render endpoint (what loopback
// records) is SystemAudioVariable. Only the members the project's capture services call exist.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All,
}

public enum Role
{
    Console,
    Multimedia,
    Communications,
}

[Flags]
public enum DeviceState
{
    Active = 1,
    Disabled = 2,
    NotPresent = 4,
    Unplugged = 8,
    All = 15,
}

public readonly struct PropertyKey
{
}

/// <summary>An endpoint backed by a WAV file; the file's full path is its id.</summary>
public sealed class MMDevice
{
    internal MMDevice(string path)
    {
        ID = Path.GetFullPath(path);
        FriendlyName = Path.GetFileName(path);
    }

    public string ID { get; }
    public string FriendlyName { get; }
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public const string MicrophoneVariable = "INTERVIEWCOPILOT_MICROPHONE_WAV";
    public const string SystemAudioVariable = "INTERVIEWCOPILOT_SYSTEM_AUDIO_WAV";

    // Windows reports a missing default endpoint as E_NOTFOUND.
    private const int ElementNotFound = unchecked((int)0x80070490);

    private readonly List<IMMNotificationClient> _clients = [];

    /// <summary>Throws as Windows does when there is no such device: the variable is unset or its file is missing.</summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        var path = Environment.GetEnvironmentVariable(dataFlow == DataFlow.Capture ? MicrophoneVariable : SystemAudioVariable);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new COMException("No audio endpoint is available for " + dataFlow, ElementNotFound);
        return new MMDevice(path);
    }

    /// <summary>The files never change while running, so no notification is ever raised.</summary>
    public int RegisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _clients.Add(client);
        return 0;
    }

    public int UnregisterEndpointNotificationCallback(IMMNotificationClient client)
    {
        _clients.Remove(client);
        return 0;
    }

    public void Dispose() => _clients.Clear();
}
