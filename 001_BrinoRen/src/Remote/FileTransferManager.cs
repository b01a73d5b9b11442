// How the two ends create and use it (H6 viewer, H7 host):
//   new FileTransferManager(SecureChannel channel, bool isHost, string? receiveFolder = null)
//     receiveFolder null = the user's Downloads (UserFolders.Downloads; the console user's under the service agent).
//   Host:   HostSession.Transfers = new FileTransferManager(channel, isHost: true);
//           optionally transfers.ViewToScreen = p => p + streamed screen origin (drop points arrive in streamed-area pixels).
//   Viewer: var transfers = new FileTransferManager(channel, isHost: false);
//           transfers.StatusChanged += (text, percent) => Marshal(() => ShowTransfer(text));
//   Both:   pass every received message to `await transfers.HandleIncomingAsync(message)` first (true = handled);
//           call transfers.Dispose() when the session ends (stops sending, deletes partial files).
//   Events are raised on background threads: StatusChanged(text, percent 0..100 or -1 for a notice/error),
//   FileReceived(full path of a completed incoming file).
using System.Text;
using System.Threading.Channels;
using BrinoRen.Shared;
using BrinoRen.Unattended;

namespace BrinoRen.Remote;

/// <summary>
/// Sends and receives files over a session's <see cref="SecureChannel"/>, at either end.
/// FileStart (JSON) opens a transfer, FileChunk carries its bytes, FileEnd completes it and
/// FileCancel drops it; the host also answers DirListRequest with DirListResult and FileGet with a
/// transfer of that file or RequestFailed. An incoming file is written to a temporary name in its
/// folder and renamed on FileEnd, so a cancelled or failed transfer leaves nothing behind.
/// </summary>
internal sealed class FileTransferManager : IDisposable
{
    private const int ChunkSize = 64 * 1024;
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(30);

    private readonly SecureChannel _channel;
    private readonly bool _isHost;
    private readonly string? _receiveFolder;
    private readonly Channel<Outgoing> _queue = Channel.CreateUnbounded<Outgoing>();
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Dictionary<int, Incoming> _incoming = new();
    private readonly Dictionary<int, TaskCompletionSource<string>> _downloads = new();
    private TaskCompletionSource<DirListResult>? _pendingList;
    private CancellationTokenSource? _currentSend;
    private int _currentSendId;
    // Host ids are odd and viewer ids even, so a FileCancel always names one transfer.
    private int _nextId;
    private int _nextRequest;
    private bool _disposed;

    public FileTransferManager(SecureChannel channel, bool isHost, string? receiveFolder = null)
    {
        _channel = channel;
        _isHost = isHost;
        _receiveFolder = receiveFolder;
        _nextId = isHost ? -1 : 0;
        _ = Task.Run(SendLoopAsync);
    }

    /// <summary>A file arrived complete; the argument is its full path.</summary>
    public event Action<string>? FileReceived;

    /// <summary>Progress and error text; the percent is -1 for a notice or an error.</summary>
    public event Action<string, int>? StatusChanged;

    /// <summary>Host: turns a drop point in streamed-area pixels into a screen point.</summary>
    public Func<Point, Point>? ViewToScreen { get; set; }

    public string ReceiveFolder => _receiveFolder ?? UserFolders.Downloads;

    /// <summary>Opens this computer's folder for received files.</summary>
    public static void OpenReceiveFolder()
    {
        var folder = UserFolders.Downloads;
        try
        {
            Directory.CreateDirectory(folder);
            AppMode.OpenFolder(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(ex.Message, "BrinoRen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Queues files for the peer's receive folder.</summary>
    public void Enqueue(IEnumerable<string> paths) => EnqueueCore(paths, null, null);

    /// <summary>Queues files dropped on the remote view at <paramref name="point"/> (streamed-area pixels).</summary>
    public void EnqueueViewInto(IEnumerable<string> paths, Point point) => EnqueueCore(paths, point, null);

    /// <summary>Queues files for a folder on the host (the file manager's current folder).</summary>
    public void EnqueueInto(IEnumerable<string> paths, string remoteFolder) => EnqueueCore(paths, null, remoteFolder);

    /// <summary>Asks the host for one folder's listing ("" = roots).</summary>
    public async Task<DirListResult> ListAsync(string path)
    {
        var answer = new TaskCompletionSource<DirListResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // Only the latest request is awaited; an older one is dropped.
            _pendingList?.TrySetCanceled();
            _pendingList = answer;
        }
        await _channel.SendAsync(MessageType.DirListRequest, Encoding.UTF8.GetBytes(path), _stop.Token);
        if (await Task.WhenAny(answer.Task, Task.Delay(ListTimeout, _stop.Token)) != answer.Task)
            throw new TimeoutException("The remote computer did not answer.");
        return await answer.Task;
    }

    /// <summary>Fetches a host file into the receive folder; the result is the local path.</summary>
    public async Task<string> DownloadAsync(string remotePath)
    {
        var id = Interlocked.Increment(ref _nextRequest);
        var done = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _downloads[id] = done;
        await _channel.SendAsync(MessageType.FileGet,
            MessageCodec.EncodeFileData(id, Encoding.UTF8.GetBytes(remotePath)), _stop.Token);
        return await done.Task;
    }

    /// <summary>Handles a file message; false for any other message type.</summary>
    public async Task<bool> HandleIncomingAsync(ChannelMessage message)
    {
        try
        {
            switch (message.Type)
            {
                case MessageType.FileStart:
                    await OnStartAsync(MessageCodec.DecodeFileStart(message.Body));
                    return true;
                case MessageType.FileChunk:
                    await OnChunkAsync(message.Body);
                    return true;
                case MessageType.FileEnd:
                    OnEnd(MessageCodec.DecodeFileData(message.Body).TransferId);
                    return true;
                case MessageType.FileCancel:
                    OnCancel(MessageCodec.DecodeFileData(message.Body).TransferId);
                    return true;
                case MessageType.DirListRequest:
                    // Only the host serves its folders; a viewer never lists its own disk to the peer.
                    if (_isHost)
                    {
                        var path = Encoding.UTF8.GetString(message.Body);
                        _ = Task.Run(() => AnswerListAsync(path));
                    }
                    return true;
                case MessageType.DirListResult:
                    if (!_isHost)
                    {
                        var result = MessageCodec.DecodeJson<DirListResult>(message.Body);
                        lock (_gate) _pendingList?.TrySetResult(result);
                    }
                    return true;
                case MessageType.FileGet:
                    if (_isHost)
                    {
                        var (requestId, data) = MessageCodec.DecodeFileData(message.Body);
                        var path = Encoding.UTF8.GetString(data.ToArray());
                        if (Path.IsPathFullyQualified(path))
                            _queue.Writer.TryWrite(new Outgoing(path, null, null, requestId));
                        else
                            await SendFailedAsync(requestId, "Not a full path: " + path);
                    }
                    return true;
                case MessageType.RequestFailed:
                    if (!_isHost)
                    {
                        var failed = MessageCodec.DecodeJson<RequestFailedMessage>(message.Body);
                        FailDownload(failed.RequestId, failed.Error);
                    }
                    return true;
                default:
                    return false;
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            // A malformed file message is dropped; the session goes on.
            return true;
        }
    }

    public void Dispose()
    {
        List<Incoming> open;
        List<TaskCompletionSource<string>> downloads;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            open = _incoming.Values.ToList();
            _incoming.Clear();
            downloads = _downloads.Values.ToList();
            _downloads.Clear();
            _pendingList?.TrySetCanceled();
        }
        _queue.Writer.TryComplete();
        _stop.Cancel();
        foreach (var entry in open) Discard(entry);
        foreach (var download in downloads) download.TrySetException(new IOException("The session ended."));
    }

    // ---------------- Sending ----------------

    private void EnqueueCore(IEnumerable<string> paths, Point? drop, string? folder)
    {
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
            {
                Report(Path.GetFileName(path) + " is a folder: only files can be sent.", -1);
                continue;
            }
            _queue.Writer.TryWrite(new Outgoing(path, drop, folder, 0));
        }
    }

    private async Task SendLoopAsync()
    {
        try
        {
            while (await _queue.Reader.WaitToReadAsync(_stop.Token))
            {
                while (_queue.Reader.TryRead(out var job))
                {
                    try
                    {
                        await SendFileAsync(job);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !_stop.IsCancellationRequested)
                    {
                        if (_stop.IsCancellationRequested) return;
                        Report($"Could not send {Path.GetFileName(job.LocalPath)}: {ex.Message}", -1);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SendFileAsync(Outgoing job)
    {
        var name = Path.GetFileName(job.LocalPath);
        FileStream file;
        try
        {
            file = UserFileAccess.Run(() => new FileStream(job.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            if (job.RequestId != 0) await SendFailedAsync(job.RequestId, ex.Message);
            else Report($"Could not send {name}: {ex.Message}", -1);
            return;
        }

        using (file)
        using (var cancel = new CancellationTokenSource())
        {
            var id = Interlocked.Add(ref _nextId, 2);
            var size = file.Length;
            var start = new FileStartMessage { TransferId = id, Name = name, Size = size, RequestId = job.RequestId, Folder = job.Folder };
            if (job.Drop is { } drop)
            {
                start.DropX = drop.X;
                start.DropY = drop.Y;
            }
            var buffer = new byte[ChunkSize];
            long sent = 0;
            var shown = -1;
            lock (_gate)
            {
                _currentSend = cancel;
                _currentSendId = id;
            }
            try
            {
                await _channel.SendAsync(MessageType.FileStart, MessageCodec.EncodeFileStart(start), _stop.Token);
                int read;
                // A cancel is checked between chunks: cancelling a write halfway would break the channel.
                while (!cancel.IsCancellationRequested && (read = await file.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, size - sent))) > 0)
                {
                    await _channel.SendAsync(MessageType.FileChunk, MessageCodec.EncodeFileData(id, buffer.AsSpan(0, read)), _stop.Token);
                    sent += read;
                    var percent = size == 0 ? 100 : (int)Math.Min(100, sent * 100 / size);
                    if (percent != shown)
                    {
                        shown = percent;
                        Report($"Sending {name}: {percent}%", percent);
                    }
                }
            }
            catch (IOException ex) when (!_stop.IsCancellationRequested && sent < size)
            {
                // Reading the local file failed: the peer drops what it has.
                await _channel.SendAsync(MessageType.FileCancel, MessageCodec.EncodeFileData(id, []), _stop.Token);
                Report($"Could not send {name}: {ex.Message}", -1);
                return;
            }
            finally
            {
                lock (_gate) _currentSend = null;
            }
            if (cancel.IsCancellationRequested)
            {
                Report($"{name} was refused by the remote computer.", -1);
                return;
            }
            await _channel.SendAsync(MessageType.FileEnd, MessageCodec.EncodeFileData(id, []), _stop.Token);
            Report($"Sent {name}", 100);
        }
    }

    private async Task SendFailedAsync(int requestId, string error)
    {
        await _channel.SendAsync(MessageType.RequestFailed,
            MessageCodec.EncodeJson(new RequestFailedMessage { RequestId = requestId, Error = error }), _stop.Token);
    }

    private async Task AnswerListAsync(string path)
    {
        DirListResult result;
        try
        {
            result = UserFileAccess.Run(() => DirectoryLister.List(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result = new DirListResult { Path = path, Error = ex.Message };
        }
        try
        {
            await _channel.SendAsync(MessageType.DirListResult, MessageCodec.EncodeJson(result), _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    // ---------------- Receiving ----------------

    private async Task OnStartAsync(FileStartMessage start)
    {
        var name = start.Name ?? "";
        string? error = null;
        Incoming? entry = null;
        if (!IsPlainFileName(name) || start.Size < 0)
        {
            error = $"Refused a file named \"{name}\": not a plain file name.";
        }
        else
        {
            try
            {
                var folder = ResolveFolder(start);
                var temp = Path.Combine(folder, $".brinoren-{Guid.NewGuid():N}.part");
                var stream = UserFileAccess.Run(() =>
                {
                    Directory.CreateDirectory(folder);
                    return new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                });
                entry = new Incoming(stream, temp, folder, name, start.Size, start.RequestId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                error = $"Could not receive {name}: {ex.Message}";
            }
        }

        if (entry is null)
        {
            Report(error!, -1);
            if (start.RequestId != 0) FailDownload(start.RequestId, error!);
            await SendCancelAsync(start.TransferId);
            return;
        }

        Incoming? replaced;
        lock (_gate)
        {
            if (_disposed)
            {
                replaced = entry;
            }
            else
            {
                _incoming.TryGetValue(start.TransferId, out replaced);
                _incoming[start.TransferId] = entry;
            }
        }
        if (replaced is not null) Discard(replaced);
        Report($"Receiving {name}: 0%", 0);
    }

    private async Task OnChunkAsync(byte[] body)
    {
        var id = MessageCodec.DecodeFileData(body).TransferId;
        string? error = null;
        Incoming? entry;
        lock (_gate)
        {
            if (!_incoming.TryGetValue(id, out entry)) return;
            var length = body.Length - 4;
            if (entry.Received + length > entry.Size)
            {
                error = $"Could not receive {entry.Name}: more data than announced.";
            }
            else
            {
                try
                {
                    entry.Stream.Write(body, 4, length);
                    entry.Received += length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = $"Could not receive {entry.Name}: {ex.Message}";
                }
            }
            if (error is not null) _incoming.Remove(id);
        }

        if (error is not null)
        {
            Fail(entry, error);
            await SendCancelAsync(id);
            return;
        }
        var percent = entry.Size == 0 ? 100 : (int)(entry.Received * 100 / entry.Size);
        if (percent != entry.Shown)
        {
            entry.Shown = percent;
            Report($"Receiving {entry.Name}: {percent}%", percent);
        }
    }

    private void OnEnd(int id)
    {
        Incoming? entry;
        lock (_gate)
        {
            if (!_incoming.TryGetValue(id, out entry)) return;
            _incoming.Remove(id);
        }
        if (entry.Received != entry.Size)
        {
            Fail(entry, $"Could not receive {entry.Name}: the transfer was incomplete.");
            return;
        }
        string final;
        try
        {
            entry.Stream.Dispose();
            final = UserFileAccess.Run(() =>
            {
                var path = UniquePath(entry.Folder, entry.Name);
                File.Move(entry.TempPath, path);
                return path;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Fail(entry, $"Could not receive {entry.Name}: {ex.Message}");
            return;
        }
        Report($"Received {entry.Name}", 100);
        if (entry.RequestId != 0)
        {
            TaskCompletionSource<string>? download;
            lock (_gate)
            {
                if (_downloads.TryGetValue(entry.RequestId, out download)) _downloads.Remove(entry.RequestId);
            }
            download?.TrySetResult(final);
        }
        FileReceived?.Invoke(final);
    }

    private void OnCancel(int id)
    {
        // An id of this end's parity names a file this end is sending, which the peer refused.
        if ((id & 1) == (_isHost ? 1 : 0))
        {
            lock (_gate)
            {
                if (_currentSend is not null && _currentSendId == id) _currentSend.Cancel();
            }
            return;
        }
        Incoming? entry;
        lock (_gate)
        {
            if (!_incoming.TryGetValue(id, out entry)) return;
            _incoming.Remove(id);
        }
        Fail(entry, $"{entry.Name}: the transfer was cancelled.");
    }

    private void Fail(Incoming entry, string error)
    {
        Discard(entry);
        Report(error, -1);
        if (entry.RequestId != 0) FailDownload(entry.RequestId, error);
    }

    private void FailDownload(int requestId, string error)
    {
        TaskCompletionSource<string>? download;
        lock (_gate)
        {
            if (_downloads.TryGetValue(requestId, out download)) _downloads.Remove(requestId);
        }
        download?.TrySetException(new IOException(error));
    }

    /// <summary>Closes and deletes the partial file.</summary>
    private static void Discard(Incoming entry)
    {
        try
        {
            entry.Stream.Dispose();
            UserFileAccess.Run(() => File.Delete(entry.TempPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private async Task SendCancelAsync(int id)
    {
        try
        {
            await _channel.SendAsync(MessageType.FileCancel, MessageCodec.EncodeFileData(id, []), _stop.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Where an incoming file goes: on the host a dropped file goes to the folder under the
    /// drop point and an upload to an existing browsed folder; otherwise the receive folder.</summary>
    private string ResolveFolder(FileStartMessage start)
    {
        if (_isHost && start.DropX is int x && start.DropY is int y)
        {
            var point = new Point(x, y);
            return DropTargetResolver.Resolve(ViewToScreen?.Invoke(point) ?? point);
        }
        if (_isHost && start.Folder is { } folder && Path.IsPathFullyQualified(folder)
            && UserFileAccess.Run(() => Directory.Exists(folder)))
            return folder;
        return ReceiveFolder;
    }

    /// <summary>A name from the peer must be one plain file name: no folder part, no "..", no drive
    /// or stream separator, so the file cannot land outside its folder.</summary>
    internal static bool IsPlainFileName(string name) =>
        name.Length is > 0 and <= 255
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.IndexOfAny(['/', '\\', ':']) < 0
        && name.Trim('.', ' ').Length > 0;

    private static string UniquePath(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}){extension}");
        return path;
    }

    private void Report(string text, int percent) => StatusChanged?.Invoke(text, percent);

    private sealed record Outgoing(string LocalPath, Point? Drop, string? Folder, int RequestId);

    private sealed class Incoming(FileStream stream, string tempPath, string folder, string name, long size, int requestId)
    {
        public FileStream Stream { get; } = stream;
        public string TempPath { get; } = tempPath;
        public string Folder { get; } = folder;
        public string Name { get; } = name;
        public long Size { get; } = size;
        public int RequestId { get; } = requestId;
        public long Received { get; set; }
        public int Shown { get; set; } = -1;
    }
}
