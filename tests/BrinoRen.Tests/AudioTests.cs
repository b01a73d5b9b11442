using System.Collections.Concurrent;
using BrinoRen.Remote;
using BrinoRen.Unattended;
using Concentus;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>The host's sound: AudioStreamer's loopback of the speakers, on the Windows stand-in's audio device.</summary>
public sealed class AudioTests
{
    [Fact]
    public void ToneThatPlaysOnTheComputerComesOutOfTheStreamersPacketsAtItsFrequency()
    {
        // One second of a 440 Hz tone, raw 48 kHz stereo float, is what another program plays here.
        string source = Path.Combine(Path.GetTempPath(), $"brinoren-tone-{Guid.NewGuid():N}.raw");
        using (var writer = new BinaryWriter(File.Create(source)))
        {
            for (int i = 0; i < AudioStreamer.SampleRate; i++)
            {
                float sample = (float)(0.5 * Math.Sin(2 * Math.PI * 440 * i / AudioStreamer.SampleRate));
                writer.Write(sample);
                writer.Write(sample);
            }
        }
        Environment.SetEnvironmentVariable("BRINOREN_AUDIO_SOURCE", source);
        // The audio device is reached once the program has made its first Windows call, as it has by a session.
        UnattendedNative.GetConsoleSessionId();

        var packets = new ConcurrentQueue<byte[]>();
        string? status = null;
        using (var streamer = new AudioStreamer())
        {
            streamer.PacketReady += packets.Enqueue;
            streamer.StatusChanged += text => status = text;
            streamer.Start();
            Thread.Sleep(1500);
        }
        Assert.Null(status);

        using var decoder = OpusCodecFactory.CreateDecoder(AudioStreamer.SampleRate, AudioStreamer.Channels);
        var pcm = new short[5760 * AudioStreamer.Channels];
        var left = new List<short>();
        foreach (var packet in packets)
        {
            int samples = decoder.Decode(packet, pcm, 5760, false);
            for (int i = 0; i < samples; i++) left.Add(pcm[i * AudioStreamer.Channels]);
        }
        // The codec's first frames are left out; then each rising zero crossing is one period.
        int skip = AudioStreamer.SampleRate / 10, rising = 0;
        for (int i = skip + 1; i < left.Count; i++)
        {
            if (left[i - 1] < 0 && left[i] >= 0) rising++;
        }
        double seconds = (left.Count - skip - 1) / (double)AudioStreamer.SampleRate;
        Assert.True(seconds > 0.5, $"{packets.Count} packets");
        Assert.InRange(rising / seconds, 435, 445);
    }
}
