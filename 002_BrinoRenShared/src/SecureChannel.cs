using System.Security.Cryptography;
using System.Buffers.Binary;

namespace BrinoRen.Shared;

// Canale applicativo cifrato con AES-GCM e nonce a contatore per direzione.
// Le chiavi derivano da ECDH P-256 + HKDF-SHA256: leggendo il codice non
// restano secret riutilizzabili.
public sealed class SecureChannel : IDisposable
{
    private const int TagSize = 16;
    private static readonly byte[] Magic = "RCv1"u8.ToArray();
    private static readonly TimeSpan SwitchWait = TimeSpan.FromSeconds(15);

    // Scrittura e lettura possono passare al collegamento diretto indipendentemente.
    private Stream _writeStream;
    private Stream _readStream;
    private Stream? _directStream;
    private int _switchesDone;
    private readonly AesGcm _sendCipher;
    private readonly AesGcm _receiveCipher;
    private ulong _sendCounter;
    private bool _sendBroken;   // scrittura troncata: il flusso è ormai inservibile
    private ulong _receiveCounter;
    /// <summary>
    /// Handed to the reader when the switch begins; the reader waits on it after it receives the
    /// switch marker.
    /// </summary>
    private readonly TaskCompletionSource<Stream> _nextReadStream = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    private SecureChannel(Stream stream, byte[] sendKey, byte[] receiveKey, string verificationCode, byte[] binding)
    {
        _writeStream = stream;
        _readStream = stream;
        _sendCipher = new AesGcm(sendKey, TagSize);
        _receiveCipher = new AesGcm(receiveKey, TagSize);
        VerificationCode = verificationCode;
        Binding = binding;
    }

    // Codice a sei cifre su entrambi i lati: le persone lo confrontano a voce
    // per scartare un intermediario.
    public string VerificationCode { get; }

    public bool IsDirect => Volatile.Read(ref _switchesDone) == 2; // scrittura + lettura

    public event Action? SwitchedToDirect;

    public async Task SwitchTransportAsync(Stream direct, CancellationToken cancellationToken)
    {
        // La lettura è la parte che deve bloccarsi finché il filo non arriva.
        if (!_nextReadStream.TrySetResult(direct))
            throw new InvalidOperationException("Il trasporto e' gia' stato cambiato.");
        _directStream = direct;

        await _writeLock.WaitAsync(cancellationToken);
        Stream old;
        try
        {
            // The marker goes out on the old stream, so the peer reads it before any frame that
            // travels on the direct one.
            await WriteLockedAsync(MessageType.TransportSwitch, ReadOnlyMemory<byte>.Empty, cancellationToken);
            old = _writeStream;
            _writeStream = direct; // dal prossimo invio si parla sul filo diretto
        }
        finally
        {
            _writeLock.Release();
        }
        CompleteSwitch(old);
    }

    private void CompleteSwitch(Stream old)
    {
        // The old stream is disposed only after both reader and writer have moved, whichever
        // finishes last.
        if (Interlocked.Increment(ref _switchesDone) == 2) // scrittura e lettura aggiornate
        {
            try { old.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            SwitchedToDirect?.Invoke();
        }
    }

    // Fingerprint del canale: base dell'attestazione di identità verso il relay.
    public byte[] Binding { get; }

    public static async Task<SecureChannel> EstablishAsync(Stream stream, bool isHost, CancellationToken cancellationToken)
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var localPublicKey = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
        await Framing.WriteFrameAsync(stream, Concat(Magic, localPublicKey), cancellationToken);

        var frame = await Framing.ReadFrameAsync(stream, cancellationToken) ?? throw new EndOfStreamException();
        // A frame that is only the magic, or has no key after it, counts as incompatible.
        if (frame.Length <= Magic.Length || !frame.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Versione del protocollo non compatibile.");
        var remotePublicKey = frame[Magic.Length..];

        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(remotePublicKey, out _);
        // Raw ECDH output is used only as HKDF input keying material, never directly as a key.
        var shared = ecdh.DeriveRawSecretAgreement(remote.PublicKey);

        // Lato host cifra con la chiave "host", il viewer con la seconda.
        var hostPublic = isHost ? localPublicKey : remotePublicKey;
        var otherPublic = isHost ? remotePublicKey : localPublicKey;
        // Ordering the keys host first makes both sides compute the same salt.
        var salt = SHA256.HashData(Concat(hostPublic, otherPublic));
        var hostKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, "rc-v1 host->viewer"u8.ToArray());
        var viewerKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, "rc-v1 viewer->host"u8.ToArray());
        // Codice indipendente per entrambi i lati: se non coincidono c'è un intermediario.
        var verificationBytes = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 4, salt, "rc-v1 verification"u8.ToArray());
        // Fingerprint del canale per il legame di identità verso il relay: pubblico e non segreto.
        var binding = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, salt, "rc-v1 binding"u8.ToArray());
        CryptographicOperations.ZeroMemory(shared);

        // Four bytes taken mod 1000000 and padded, e.g. 0x0001E240 gives "123456".
        var verification = (BinaryPrimitives.ReadUInt32BigEndian(verificationBytes) % 1_000_000).ToString("D6");
        // The keys are swapped per role, so each side's send key is the other side's receive key.
        return isHost
            ? new SecureChannel(stream, hostKey, viewerKey, verification, binding)
            : new SecureChannel(stream, viewerKey, hostKey, verification, binding);
    }

    public async Task SendAsync(MessageType type, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            await WriteLockedAsync(type, body, cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task WriteLockedAsync(MessageType type, ReadOnlyMemory<byte> body, CancellationToken cancellationToken)
    {
        if (_sendBroken)
            throw new IOException("Il canale non e' piu' utilizzabile dopo un invio interrotto.");
        var plain = new byte[1 + body.Length];
        plain[0] = (byte)type;
        body.Span.CopyTo(plain.AsSpan(1));
        // Layout: ciphertext of type byte plus body, then the 16-byte tag.
        var cipher = new byte[plain.Length + TagSize];
        // The counter advances before the write; a nonce is never reused, even when the write
        // fails.
        _sendCipher.Encrypt(Nonce(_sendCounter++), plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length));
        try
        {
            await Framing.WriteFrameAsync(_writeStream, cipher, cancellationToken);
        }
        catch
        {
            // Il contatore è ormai avanzato: un invio successivo romperebbe l'AES-GCM lato ricevente.
            _sendBroken = true;
            throw;
        }
    }

    public Task SendAsync(MessageType type, CancellationToken cancellationToken)
        => SendAsync(type, ReadOnlyMemory<byte>.Empty, cancellationToken);

    // Restituisce null alla chiusura pulita della connessione.
    public async Task<ChannelMessage?> ReceiveAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            var cipher = await Framing.ReadFrameAsync(_readStream, cancellationToken);
            if (cipher is null) return null;
            // Needs at least one type byte plus the tag.
            if (cipher.Length < TagSize + 1) throw new InvalidDataException("Messaggio cifrato troppo corto.");

            var plain = new byte[cipher.Length - TagSize];
            // A tampered frame or a nonce mismatch makes this throw, which ends reading.
            _receiveCipher.Decrypt(
                Nonce(_receiveCounter++),
                cipher.AsSpan(0, plain.Length),
                cipher.AsSpan(plain.Length),
                plain);

            if ((MessageType)plain[0] != MessageType.TransportSwitch)
                return new ChannelMessage((MessageType)plain[0], plain[1..]);

            var old = _readStream;
            try
            {
                // After the marker nothing more is read from the old stream; the wait ends if the
                // direct stream has not been supplied within 15 seconds.
                _readStream = await _nextReadStream.Task.WaitAsync(SwitchWait, cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new IOException("Passaggio al collegamento diretto non riuscito.");
            }
            CompleteSwitch(old);
        }
    }

    public async Task<ChannelMessage?> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        return await ReceiveAsync(timeoutSource.Token);
    }

    public void Dispose()
    {
        // Only the direct stream is disposed here; the initial stream is left alone.
        try { _directStream?.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        _nextReadStream.TrySetCanceled();
        _sendCipher.Dispose();
        _receiveCipher.Dispose();
        _writeLock.Dispose();
    }

    private static byte[] Nonce(ulong counter)
    {
        var nonce = new byte[12];
        // Bytes 0 to 3 stay zero; the counter fills the last 8 bytes big-endian.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        return nonce;
    }

    private static byte[] Concat(byte[] first, byte[] second)
    {
        var result = new byte[first.Length + second.Length];
        first.CopyTo(result, 0);
        second.CopyTo(result, first.Length);
        return result;
    }
}

// Messaggio cifrato ricevuto: il tipo resta un byte, grezzo o inatteso che sia.
public sealed record ChannelMessage(MessageType Type, byte[] Body);
