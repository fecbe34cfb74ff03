/*
 * Drives the loopback and microphone capture services from WAV files named in environment
 * variables, both sharing one event bus and one echo gate, and checks the RMS level of each 20 ms
 * frame they emit. A missing file must show up as a status event and a placeholder device name.
 */
using InterviewCopilot.Core.Audio;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging.Abstractions;

namespace InterviewCopilot.Tests;

/// <summary>The capture services on the WASAPI stand-in's WAV devices.</summary>
public sealed class CaptureTests
{
    [Fact]
    public async Task CaptureEmitsTwentyMillisecondFramesThatFollowTheFileAndTheEchoGateMutesTheMicrophone()
    {
        var dir = TestEnvironment.NewFolder();
        // The far end is 0.4 s of tone then 0.8 s of silence; the near end is 1.2 s of tone, so it
        // overlaps the far end's tone from the start.
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_SYSTEM_AUDIO_WAV",
            TestEnvironment.Wav(Path.Combine(dir, "far.wav"), 48000, 2, (0.4, 440, 0.5), (0.8, 0, 0)));
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_MICROPHONE_WAV",
            TestEnvironment.Wav(Path.Combine(dir, "near.wav"), 44100, 1, (1.2, 300, 0.5)));
        using var bus = new ChannelEventBus();
        var gate = new EchoGate(TimeProvider.System);
        await using var loopback = new LoopbackCaptureService(bus, gate, NullLogger<LoopbackCaptureService>.Instance);
        await using var microphone = new MicrophoneCaptureService(bus, gate, NullLogger<MicrophoneCaptureService>.Instance);

        loopback.Start();
        microphone.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Both services were started first, so they run side by side while their 55 frames (1.1 s
        // each) are read in turn.
        var far = await Levels(loopback.Frames(cts.Token), 55);
        var near = await Levels(microphone.Frames(cts.Token), 55);

        // 0.4 s of tone is about 20 loud frames, then silence.
        Assert.All(far.Take(18), db => Assert.InRange(db, -12, 0));
        // Frames 18 to 21 sit around the tone's end at frame 20 (0.4 s / 20 ms) and are left
        // unchecked.
        Assert.All(far.Skip(22), db => Assert.Equal(AudioFormat.RmsFloorDb, db));
        // The microphone's tone is silenced while the far end talks and for the hold after it.
        Assert.All(near.Take(30), db => Assert.Equal(AudioFormat.RmsFloorDb, db));
        // Frames 30 to 39 are left unchecked because the hold ends somewhere in them; from frame
        // 40 (800 ms) on, the tone must pass.
        Assert.All(near.Skip(40), db => Assert.InRange(db, -12, 0));
    }

    [Fact]
    public async Task AMissingDeviceIsReportedAsUnavailable()
    {
        // Environment variables are process-wide and the other test sets this one, so it is
        // cleared to make the device absent.
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_SYSTEM_AUDIO_WAV", null);
        using var bus = new ChannelEventBus();
        using var status = new Recorder<StatusEvent>(bus);
        await using var loopback = new LoopbackCaptureService(bus, new EchoGate(TimeProvider.System), NullLogger<LoopbackCaptureService>.Instance);

        loopback.Start();
        await status.WaitFor(s => s.MessageKey == "Status_LoopbackCaptureFailed", "the unavailable notice");
        Assert.Equal("(system audio unavailable)", loopback.DeviceName);
    }

    /// <summary>
    /// Both streams are measured with the microphone service's PCM16 helper, so silence reads
    /// exactly as the RMS floor.
    /// </summary>
    private static async Task<List<double>> Levels(IAsyncEnumerable<AudioFrame> frames, int count)
    {
        var levels = new List<double>();
        await foreach (var frame in frames)
        {
            Assert.Equal(AudioFormat.FrameBytes, frame.Pcm.Length);
            levels.Add(MicrophoneCaptureService.ComputePcm16RmsDb(frame.Pcm.Span));
            if (levels.Count == count) break;
        }
        return levels;
    }
}
