/*
 * Captures whatever the default playback device is playing through WASAPI loopback and converts it
 * to 48 kHz stereo float. It then cuts the audio into 20 ms frames, encodes each frame with Opus
 * at 96 kbit/s and raises PacketReady with each packet. Start builds the encoder and capture, then
 * runs PumpLoop on a background thread. Stop clears _running, waits up to a second for that thread
 * and tears the capture down. The capture fields are shared between the pump thread and NAudio's
 * callbacks. Once per interval PumpLoop reopens the capture if the default device changed or the
 * capture failed, and an encoder error ends the loop with a status message.
 */
using System.Net.Sockets;
using Concentus;
using Concentus.Enums;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using BrinoRen.Shared;

namespace BrinoRen.Remote;

sealed class AudioStreamer : IDisposable
{
    /// <summary>
    /// How often PumpLoop calls CheckDefaultDevice; a read failure forces an earlier check by
    /// zeroing the deadline.
    /// </summary>
    static readonly TimeSpan DeviceCheckInterval = TimeSpan.FromSeconds(1);

    /// <summary>Wraps a provider and keeps only the first two channels. Trailing
    /// samples that don't fill a whole source frame are discarded.</summary>
    sealed class FirstTwoChannelsProvider : ISampleProvider
    {
        readonly ISampleProvider _source;
        readonly int _sourceChannels;
        float[] _buffer;

        public FirstTwoChannelsProvider(ISampleProvider source)
        {
            _source = source;
            _sourceChannels = source.WaveFormat.Channels;
            _buffer = [];
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] buffer, int offset, int count)
        {
            // Asks the source for as many whole frames as the caller wants stereo frames; for
            // example, count 1920 from a 6-channel source gives 960 × 6 = 5760 samples. The
            // scratch buffer only ever grows.
            var needed = count / 2 * _sourceChannels;
            if (_buffer.Length < needed) _buffer = new float[needed];

            // Integer division drops a partial frame: 5000 samples from a 6-channel source become
            // 833 frames, and the last 2 samples are lost.
            var framesRead = _source.Read(_buffer, 0, needed) / _sourceChannels;
            for (var i = 0; i < framesRead; i++)
            {
                buffer[offset + i * 2] = _buffer[i * _sourceChannels];
                buffer[offset + i * 2 + 1] = _buffer[i * _sourceChannels + 1];
            }

            return framesRead * 2;
        }
    }

    public const int SampleRate = 48000;
    public const int Channels = 2;
    /// <summary>
    /// Samples per channel; the interleaved frame buffer holds 960 × 2 = 1920 samples.
    /// </summary>
    const int FrameSamples = 960; // 20ms @ 48kHz

    public event Action<byte[]>? PacketReady;
    public event Action<string>? StatusChanged;

    WasapiLoopbackCapture? _capture;
    ISampleProvider? _pipeline;
    string? _deviceId;
    /// <summary>
    /// Volatile because the RecordingStopped callback sets it on NAudio's thread while PumpLoop
    /// reads it.
    /// </summary>
    volatile bool _captureFailed;
    IOpusEncoder? _encoder;
    Thread? _thread;
    volatile bool _running;

    public bool IsRunning => _running;

    public void Start()
    {
        // Calling Start while already running does nothing.
        if (_running) return;

        try
        {
            _encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
            _encoder.Bitrate = 96000;
            OpenCapture();
            // Set before the thread starts, otherwise PumpLoop would see false and exit at once.
            _running = true;
            _thread = new Thread(PumpLoop) { IsBackground = true, Name = jc.rz.DH() };
            _thread.Start();
        }
        catch (Exception ex)
        {
            CrashLog.Write(jc.rz.Dh(), ex);
            StatusChanged?.Invoke(jc.rz.DI());
            // Disposes any capture that OpenCapture had already stored, and drops the encoder.
            Stop();
        }
    }

    public void Stop()
    {
        _running = false;
        var thread = _thread;
        _thread = null;
        // Stop can be reached on the pump thread itself, and a thread cannot wait for its own end.
        if (thread is { IsAlive: true } && thread != Thread.CurrentThread)
            thread.Join(1000);

        CloseCapture();
        _encoder = null;
    }

    void OpenCapture()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Its ID is kept in _deviceId so that CheckDefaultDevice can notice when the default
        // output changes.
        var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var capture = new WasapiLoopbackCapture(device);
        // Stored at once, so that CloseCapture disposes it when the setup below or StartRecording
        // fails.
        _capture = capture;
        // Holds 2 s of audio and drops overflow instead of throwing when the pump stalls.
        // ReadFully false lets reads return less than asked.
        var buffered = new BufferedWaveProvider(capture.WaveFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = false
        };

        capture.DataAvailable += (_, e) => buffered.AddSamples(e.Buffer, 0, e.BytesRecorded);
        // A capture that stops with an error is marked failed; the pump loop's
        // device check then reopens it.
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null) _captureFailed = true;
        };

        ISampleProvider provider = buffered.ToSampleProvider();
        // Mono is duplicated, more than two channels are cut to the first two, and then any other
        // rate is resampled; for example, 44.1 kHz 6-channel becomes 48 kHz stereo.
        if (provider.WaveFormat.Channels == 1) provider = new MonoToStereoSampleProvider(provider);
        else if (provider.WaveFormat.Channels > 2) provider = new FirstTwoChannelsProvider(provider);
        if (provider.WaveFormat.SampleRate != SampleRate)
            provider = new WdlResamplingSampleProvider(provider, SampleRate);

        // Cleared before recording starts, so a failure flag left by the old capture can't trigger
        // another reopen right away.
        _captureFailed = false;
        capture.StartRecording();
        // Published only after recording starts; until then PumpLoop sees null and sleeps.
        _pipeline = provider;
        _deviceId = device.ID;
    }

    void CloseCapture()
    {
        // The fields are cleared before teardown, so PumpLoop sees a null pipeline instead of a
        // capture being disposed.
        var capture = _capture;
        _capture = null;
        _pipeline = null;
        _deviceId = null;

        if (capture != null)
        {
            // Errors are swallowed so that both stopping and disposing are always attempted.
            try { capture.StopRecording(); } catch (Exception) { }
            try { capture.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Returns null when there is no default output device or when enumeration throws.
    /// </summary>
    static string? DefaultRenderId()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.ID;
        }
        catch (Exception) { return null; }
    }

    // Reopens the loopback when the default output device changed or
    // disappeared, or when the current capture failed.
    void CheckDefaultDevice(ref int drainedFrames)
    {
        var id = DefaultRenderId();
        // Keeps the current capture only if it hasn't failed, still matches the default device and
        // exists.
        if (!_captureFailed && id == _deviceId && _capture != null) return;

        CloseCapture();
        // This parameter is the sample fill count from PumpLoop.
        drainedFrames = 0; // stale half-frame samples belong to the old device
        // With no default device the capture stays closed, and the next interval retries.
        if (id == null) return;
        try { OpenCapture(); }
        catch (Exception devEx)
        {
            CrashLog.Write(jc.rz.Di(), devEx);
            // OpenCapture stores the capture before it starts recording, so this disposes the one
            // a partial open made and leaves the fields null.
            CloseCapture();
        }
    }

    void PumpLoop()
    {
        var frame = new float[FrameSamples * Channels];
        var pcm = new short[FrameSamples * Channels];
        // Scratch space for one encoded packet, reused on every frame.
        var encoded = new byte[4000];
        var samplesFilled = 0;
        var captureDrain = new float[FrameSamples * Channels];
        // The first check comes one interval after start, because Start has just opened the
        // capture.
        var nextDeviceCheck = Environment.TickCount64 + (long)DeviceCheckInterval.TotalMilliseconds;

        while (_running)
        {
            // Device changes are polled here, at most once per check interval.
            if (Environment.TickCount64 >= nextDeviceCheck)
            {
                nextDeviceCheck = Environment.TickCount64 + (long)DeviceCheckInterval.TotalMilliseconds;
                CheckDefaultDevice(ref samplesFilled);
            }

            var pipeline = _pipeline;
            if (pipeline is null) { Thread.Sleep(50); continue; }

            int read;
            try
            {
                // ReadFully=false on BufferedWaveProvider means this returns only
                // whatever is buffered right now, not a guaranteed full frame.
                read = pipeline.Read(captureDrain, 0, frame.Length - samplesFilled);
            }
            catch (Exception busEx)
            {
                // Mark the capture failed and force a device check on the next pass.
                CrashLog.Write(jc.rz.DJ(), busEx);
                _captureFailed = true;
                // A deadline of zero makes the next pass run the device check.
                nextDeviceCheck = 0;
                continue;
            }
            if (read == 0) { Thread.Sleep(5); continue; }

            // Each read asks only for what the frame still lacks, so frame can't overflow; for
            // example, with 1500 of 1920 filled it asks for 420.
            Array.Copy(captureDrain, 0, frame, samplesFilled, read);
            samplesFilled += read;
            if (samplesFilled < frame.Length) continue;
            samplesFilled = 0;

            for (var i = 0; i < pcm.Length; i++)
            {
                var s = frame[i];
                // Clamped to [-1, 1] before scaling, so the cast can't wrap; 0.5 becomes 16383.
                if (s > 1f) s = 1f;
                else if (s < -1f) s = -1f;
                pcm[i] = (short)(s * 32767);
            }

            int length;
            try
            {
                // FrameSamples is per channel, so the encoder reads 960 × 2 interleaved shorts.
                length = _encoder!.Encode(pcm, FrameSamples, encoded, encoded.Length);
            }
            catch (Exception encEx)
            {
                CrashLog.Write(jc.rz.Dj(), encEx);
                StatusChanged?.Invoke(jc.rz.DK());
                // Leaves the loop, which ends the pump thread.
                break;
            }

            if (length > 0)
            {
                // Copied because encoded is reused for the next frame, so each subscriber gets its
                // own array.
                var packet = new byte[length];
                Array.Copy(encoded, packet, length);
                PacketReady?.Invoke(packet);
            }
        }
    }

    public void Dispose() => Stop();
}
