using System.Net;
using System.Net.Sockets;
using BrinoRen.Remote;
using BrinoRen.Shared;
using Xunit;

namespace BrinoRen.Tests;

public sealed class FileTransferTests : IDisposable
{
    private readonly List<IDisposable> _owned = [];
    private readonly string _root = Path.Combine(Path.GetTempPath(), "brinoren-ft-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One 30-second deadline bounds every await in a test.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task FileArrivesWholeInTheReceiveFolder()
    {
        var (viewer, host, hostFolder) = await ManagersAsync();
        var source = Path.Combine(Folder("out"), "report.bin");
        var content = new byte[300_000];
        // A fixed seed makes the 300,000 bytes the same on every run.
        new Random(7).NextBytes(content);
        File.WriteAllBytes(source, content);
        var received = new TaskCompletionSource<string>();
        host.FileReceived += path => received.TrySetResult(path);

        viewer.Enqueue([source]);

        var path = await received.Task.WaitAsync(_ct);
        Assert.Equal(Path.Combine(hostFolder, "report.bin"), path);
        Assert.Equal(content, File.ReadAllBytes(path));
        // Nothing else, such as a partial or temporary file, is left beside it.
        Assert.Single(Directory.GetFiles(hostFolder));
    }

    [Fact]
    public async Task CancelledTransferLeavesNoFile()
    {
        var (raw, host, hostFolder) = await RawToHostAsync();
        var received = new TaskCompletionSource<string>();
        host.FileReceived += path => received.TrySetResult(path);

        // The declared size is 1000, but only 100 bytes arrive before the cancel.
        await SendStartAsync(raw, 2, "big.bin", 1000);
        await raw.SendAsync(MessageType.FileChunk, MessageCodec.EncodeFileData(2, new byte[100]), _ct);
        await raw.SendAsync(MessageType.FileCancel, MessageCodec.EncodeFileData(2, []), _ct);
        // A second, complete file marks the point where the cancel has been handled.
        await SendStartAsync(raw, 4, "small.txt", 3);
        await raw.SendAsync(MessageType.FileChunk, MessageCodec.EncodeFileData(4, "abc"u8), _ct);
        await raw.SendAsync(MessageType.FileEnd, MessageCodec.EncodeFileData(4, []), _ct);

        await received.Task.WaitAsync(_ct);
        // Only small.txt is there; the cancelled transfer's partial file is gone.
        Assert.Equal(new[] { "small.txt" }, Directory.GetFiles(hostFolder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task NamesThatLeaveTheFolderAreRefused()
    {
        var (raw, _, hostFolder) = await RawToHostAsync();
        // The names cover parent steps with either separator, absolute Unix and drive paths, a
        // bare "..", and a colon, which on NTFS names a stream.
        string[] names = ["../escaped.txt", "..\\escaped.txt", "/tmp/escaped.txt", "C:\\escaped.txt", "..", "a:b"];
        for (var i = 0; i < names.Length; i++)
        {
            var id = 2 * (i + 1);
            await SendStartAsync(raw, id, names[i], 1);
            await raw.SendAsync(MessageType.FileChunk, MessageCodec.EncodeFileData(id, "x"u8), _ct);
            await raw.SendAsync(MessageType.FileEnd, MessageCodec.EncodeFileData(id, []), _ct);
            // Each refusal is answered with a FileCancel for that id before the next name is sent.
            var answer = await raw.ReceiveAsync(_ct).WaitAsync(_ct);
            Assert.Equal(MessageType.FileCancel, answer!.Type);
            Assert.Equal(id, MessageCodec.DecodeFileData(answer.Body).TransferId);
        }
        Assert.Empty(Directory.GetFileSystemEntries(hostFolder));
        // _root is the host folder's parent, so "../escaped.txt" would have landed here.
        Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
    }

    [Fact]
    public async Task DirectoryListingCrossesTheChannelIntact()
    {
        var (viewer, _, _) = await ManagersAsync();
        var folder = Folder("listed");
        File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));

        // The empty path and a real folder must both list the same through the channel as locally.
        foreach (var path in new[] { "", folder })
        {
            var local = DirectoryLister.List(path);
            var remote = await viewer.ListAsync(path).WaitAsync(_ct);
            Assert.Equal(local.Path, remote.Path);
            Assert.Equal(local.Parent, remote.Parent);
            Assert.Equal(local.Error, remote.Error);
            // Comparing the sequences checks the order of the entries and every field.
            Assert.Equal(local.Entries.Select(e => (e.Name, e.Path, e.IsDirectory, e.Size, e.Modified)),
                remote.Entries.Select(e => (e.Name, e.Path, e.IsDirectory, e.Size, e.Modified)));
        }
        Assert.NotEmpty((await viewer.ListAsync("").WaitAsync(_ct)).Entries);
    }

    [Fact]
    public void RecordingReadsBackAndOtherFilesAreRefused()
    {
        var path = Path.Combine(Folder("rec"), "session.nmrec");
        var size = MessageCodec.EncodeSize(640, 480);
        var chat = MessageCodec.EncodeText("hello");
        using (var recorder = new SessionRecorder(path))
        {
            recorder.Record(MessageType.ScreenInfo, size);
            recorder.Record(MessageType.Chat, chat);
        }
        Assert.True(SessionRecorder.IsRecorded(MessageType.FrameTiles));
        Assert.False(SessionRecorder.IsRecorded(MessageType.MouseMove));

        using (var reader = new RecordingReader(path))
        {
            Assert.Equal(new[] { MessageType.ScreenInfo, MessageType.Chat }.Select(t => (int)t), reader.Entries.Select(e => (int)e.Type));
            Assert.Equal(size, reader.ReadBody(reader.Entries[0]));
            Assert.Equal(chat, reader.ReadBody(reader.Entries[1]));
        }

        var notRecording = Path.Combine(Folder("rec"), "notes.nmrec");
        File.WriteAllText(notRecording, "just some text, not a recording");
        Assert.Throws<InvalidDataException>(() => new RecordingReader(notRecording));
        // A record claiming a negative length is damage, not a short tail.
        var damaged = File.ReadAllBytes(path);
        damaged[8 + 9 + 3] = 0x80;
        File.WriteAllBytes(notRecording, damaged);
        Assert.Throws<InvalidDataException>(() => new RecordingReader(notRecording));
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// Each end gets its own manager and receive loop, as in a real session.
    /// </summary>
    private async Task<(FileTransferManager Viewer, FileTransferManager Host, string HostFolder)> ManagersAsync()
    {
        var (viewerChannel, hostChannel) = await ChannelsAsync();
        var hostFolder = Folder("host");
        var viewer = Own(new FileTransferManager(viewerChannel, isHost: false, Folder("viewer")));
        var host = Own(new FileTransferManager(hostChannel, isHost: true, hostFolder));
        Pump(viewerChannel, viewer);
        Pump(hostChannel, host);
        return (viewer, host, hostFolder);
    }

    /// <summary>
    /// The viewer end stays a bare channel, so the test can send hand-made messages and read the
    /// host's answers directly.
    /// </summary>
    private async Task<(SecureChannel Raw, FileTransferManager Host, string HostFolder)> RawToHostAsync()
    {
        var (raw, hostChannel) = await ChannelsAsync();
        var hostFolder = Folder("host");
        var host = Own(new FileTransferManager(hostChannel, isHost: true, hostFolder));
        Pump(hostChannel, host);
        return (raw, host, hostFolder);
    }

    private Task SendStartAsync(SecureChannel channel, int id, string name, long size) =>
        channel.SendAsync(MessageType.FileStart,
            MessageCodec.EncodeFileStart(new FileStartMessage { TransferId = id, Name = name, Size = size }), _ct);

    /// <summary>
    /// The pump runs until the channel returns null or throws; nobody awaits it.
    /// </summary>
    private void Pump(SecureChannel channel, FileTransferManager manager) => _ = Task.Run(async () =>
    {
        try
        {
            while (await channel.ReceiveAsync(_ct) is { } message) await manager.HandleIncomingAsync(message);
        }
        catch (Exception)
        {
            // The test ended and closed the connection.
        }
    });

    private async Task<(SecureChannel Viewer, SecureChannel Host)> ChannelsAsync()
    {
        var (client, server) = await Loopback.ConnectAsync();
        Own(client);
        Own(server);
        // The host's handshake is started before the viewer's is awaited. Each side waits on the
        // other, so awaiting one alone would hang.
        var hostTask = SecureChannel.EstablishAsync(server.GetStream(), isHost: true, _ct);
        var viewer = Own(await SecureChannel.EstablishAsync(client.GetStream(), isHost: false, _ct));
        return (viewer, Own(await hostTask));
    }

    private T Own<T>(T item) where T : IDisposable
    {
        _owned.Add(item);
        return item;
    }

    public void Dispose()
    {
        // Managers first (they delete partial files), then channels and sockets.
        foreach (var item in _owned.OfType<FileTransferManager>()) item.Dispose();
        foreach (var item in _owned.Where(i => i is not FileTransferManager)) item.Dispose();
        // An IOException from files still held open is ignored.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}
