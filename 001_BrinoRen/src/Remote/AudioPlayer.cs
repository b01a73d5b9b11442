using Concentus;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BrinoRen.Remote;

/// <summary>
/// Plays the host's sound: Opus packets (AudioStreamer's AudioData) decoded and queued into a
/// short buffer on the default output device (WASAPI, shared mode). The constructor throws where no
/// audio output can be opened, so the caller reports sound as unavailable.
/// </summary>
internal sealed class AudioPlayer : IDisposable
{
    // Largest Opus frame: 120 ms at 48 kHz, per channel.
    private const int MaxFrameSamples = 5760;

    private readonly IOpusDecoder _decoder;
    private readonly BufferedWaveProvider _buffer;
    private readonly WasapiOut _output;
    private readonly short[] _pcm;
    private readonly int _channels;

    public AudioPlayer(int sampleRate, int channels)
    {
        // The rates and channel counts Opus can decode to.
        if (sampleRate is not (8000 or 12000 or 16000 or 24000 or 48000) || channels is not (1 or 2))
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _channels = channels;
        _pcm = new short[MaxFrameSamples * channels];
        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        // A stalled device drops new sound rather than building up delay.
        _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, channels))
        {
            BufferDuration = TimeSpan.FromMilliseconds(500),
            DiscardOnBufferOverflow = true
        };
        try
        {
            _output = new WasapiOut(AudioClientShareMode.Shared, 60);
            // Played as 32-bit float, the shared mode's mix format, so no PCM conversion is asked of the device.
            _output.Init(_buffer.ToSampleProvider().ToWaveProvider());
            _output.Play();
        }
        catch
        {
            _output?.Dispose();
            _decoder.Dispose();
            throw;
        }
    }

    /// <summary>Decodes one packet and queues it; a packet that does not decode is dropped.</summary>
    public void Receive(byte[] packet)
    {
        int samples;
        try { samples = _decoder.Decode(packet, _pcm, MaxFrameSamples, false); }
        catch (Exception ex) when (ex is OpusException or ArgumentException or IndexOutOfRangeException) { return; }
        if (samples <= 0) return;
        var bytes = new byte[samples * _channels * 2];
        Buffer.BlockCopy(_pcm, 0, bytes, 0, bytes.Length);
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        try { _output.Stop(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        _output.Dispose();
        _decoder.Dispose();
    }
}
