// Stand-in for the BrinoRen relay server (the product's own server, not in this repo): RelayProtocol routing on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BrinoRen.Shared;

namespace BrinoRen.Relay;

internal static class Program
{
    private static void Main(string[] args)
    {
        var port = RelayProtocol.DefaultPort;
        var index = Array.IndexOf(args, "--port");
        if (index >= 0 && (index + 1 >= args.Length || !int.TryParse(args[index + 1], out port)))
        {
            Console.Error.WriteLine("usage: BrinoRen.Relay.exe [--port N]");
            Environment.Exit(2);
        }
        Console.WriteLine($"BrinoRen relay stand-in listening on 127.0.0.1:{new RelayServer().Start(port)}");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>Registrations, pending connects and issued attestations, all in memory.
/// Licences carried in messages are never read, so nothing is unlocked by one.</summary>
internal sealed class RelayServer
{
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(15);
    private readonly ConcurrentDictionary<string, Link> _hosts = new();        // live registrations by id
    private readonly ConcurrentDictionary<string, string> _keys = new();       // id -> key it registered with
    private readonly ConcurrentDictionary<string, Pending> _pending = new();   // connect token -> waiting viewer
    private readonly ConcurrentDictionary<string, RelayMessage> _attested = new(); // attestation token -> Id, Binding
    private TcpListener? _listener;

    /// <summary>Listens on 127.0.0.1 (port 0 = any free port) and returns the port.</summary>
    public int Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync(_listener);
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void Stop() => _listener?.Stop();

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // stopped
            client.NoDelay = true;
            _ = ServeAsync(new Link(client));
        }
    }

    private async Task ServeAsync(Link link)
    {
        string? registeredId = null;
        try
        {
            while (true)
            {
                RelayMessage? message;
                try { message = await RelayProtocol.ReceiveAsync(link.Stream, CancellationToken.None); }
                catch (Exception ex) when (ex is InvalidDataException or JsonException)
                {
                    await link.SendErrorAsync(RelayErrorCodes.BadRequest, "malformed message");
                    return;
                }
                if (message is null) return;
                switch (message.Op)
                {
                    case RelayOps.Register:
                        registeredId = await RegisterAsync(link, message) ?? registeredId;
                        break;
                    case RelayOps.Ping:
                        await link.SendAsync(new RelayMessage { Op = RelayOps.Pong });
                        break;
                    case RelayOps.Connect:
                        await ConnectAsync(link, message);
                        return;
                    case RelayOps.Join:
                        await JoinAsync(link, message);
                        return;
                    case RelayOps.Status or RelayOps.Observe:
                        await PresenceAsync(link, message);
                        break;
                    case RelayOps.Lookup when message.Target is { } target && _hosts.TryGetValue(target, out var host):
                        await link.SendAsync(new RelayMessage { Op = RelayOps.Candidates, Target = target, Endpoints = host.Registration?.Endpoints ?? [] });
                        break;
                    case RelayOps.Lookup:
                        await link.SendErrorAsync(RelayErrorCodes.Offline, "target is not online");
                        break;
                    case RelayOps.Attest:
                        await AttestAsync(link, message);
                        break;
                    case RelayOps.CheckAttestation when message.Token is { } token && _attested.TryGetValue(token, out var attestation):
                        await link.SendAsync(new RelayMessage { Op = RelayOps.AttestationChecked, Id = attestation.Id, Binding = attestation.Binding });
                        break;
                    default:
                        await link.SendErrorAsync(RelayErrorCodes.BadRequest, "unknown op or missing fields");
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // The link dropped.
        }
        finally
        {
            // A closed link unregisters, unless a newer link with the same key took the id over.
            if (registeredId is not null && ((ICollection<KeyValuePair<string, Link>>)_hosts).Remove(new(registeredId, link)))
                Console.WriteLine($"offline {registeredId}");
            link.Dispose();
        }
    }

    private async Task<string?> RegisterAsync(Link link, RelayMessage message)
    {
        if (!RelayProtocol.IsValidRemoteId(message.Id) || string.IsNullOrEmpty(message.Key))
        {
            await link.SendErrorAsync(RelayErrorCodes.BadRequest, "register needs a valid id and a key");
            return null;
        }
        var id = message.Id!;
        var previous = link.Registration;
        link.Registration = message;
        // A live registration keeps its id against any other key; the same key takes it over (reconnect).
        if (_hosts.AddOrUpdate(id, link, (_, live) => live == link || live.Registration?.Key == message.Key ? link : live) != link)
        {
            link.Registration = previous;
            await link.SendErrorAsync(RelayErrorCodes.IdTaken, "id is registered with another key");
            return null;
        }
        _keys[id] = message.Key!;
        Console.WriteLine($"online {id}");
        await link.SendAsync(new RelayMessage { Op = RelayOps.Registered, Id = id });
        return id;
    }

    private async Task ConnectAsync(Link viewer, RelayMessage message)
    {
        if (!RelayProtocol.IsValidRemoteId(message.Target))
        {
            await viewer.SendErrorAsync(RelayErrorCodes.BadRequest, "connect needs a valid target");
            return;
        }
        var token = NewToken();
        var pending = new Pending(viewer);
        _pending[token] = pending;
        try
        {
            if (!_hosts.TryGetValue(message.Target!, out var host))
                throw new IOException();
            await host.SendAsync(new RelayMessage { Op = RelayOps.Incoming, Token = token, Id = message.Id });
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            _pending.TryRemove(token, out _);
            await viewer.SendErrorAsync(RelayErrorCodes.Offline, "target is not online");
            return;
        }
        // Whoever removes the token first wins: the host's join, or this timeout.
        if (await Task.WhenAny(pending.Done.Task, Task.Delay(JoinTimeout)) != pending.Done.Task && _pending.TryRemove(token, out _))
        {
            await viewer.SendErrorAsync(RelayErrorCodes.NoAnswer, "target did not answer");
            return;
        }
        await pending.Done.Task;
    }

    private async Task JoinAsync(Link host, RelayMessage message)
    {
        if (message.Token is null || !_pending.TryRemove(message.Token, out var pending))
        {
            await host.SendErrorAsync(RelayErrorCodes.BadRequest, "unknown or used token");
            return;
        }
        try
        {
            await pending.Viewer.SendAsync(new RelayMessage { Op = RelayOps.Paired });
            await host.SendAsync(new RelayMessage { Op = RelayOps.Paired });
            Console.WriteLine("paired");
            // From here the two links are one raw byte pipe; either side closing ends both.
            await Task.WhenAny(
                pending.Viewer.Stream.CopyToAsync(host.Stream, 81920),
                host.Stream.CopyToAsync(pending.Viewer.Stream, 81920));
        }
        finally
        {
            pending.Viewer.Dispose();
            pending.Done.TrySetResult(true);
        }
    }

    private Task PresenceAsync(Link link, RelayMessage message)
    {
        var reply = message.Op == RelayOps.Observe ? RelayOps.Observed : RelayOps.Statuses;
        if (message.Targets is { Count: > 0 and <= RelayProtocol.MaxStatusTargets } targets)
            return link.SendAsync(new RelayMessage { Op = reply, OnlineIds = targets.Where(id => id is not null && _hosts.ContainsKey(id)).Distinct().ToList() });
        if (message.Targets is null && message.Target is { } target)
            return link.SendAsync(new RelayMessage { Op = reply, Target = target, Online = _hosts.ContainsKey(target) });
        return link.SendErrorAsync(RelayErrorCodes.BadRequest, $"one target or 1 to {RelayProtocol.MaxStatusTargets} targets");
    }

    private Task AttestAsync(Link link, RelayMessage message)
    {
        if (!RelayProtocol.IsValidRemoteId(message.Id) || string.IsNullOrEmpty(message.Binding))
            return link.SendErrorAsync(RelayErrorCodes.BadRequest, "attest needs an id and a binding");
        if (!_keys.TryGetValue(message.Id!, out var key) || key != message.Key)
            return link.SendErrorAsync(RelayErrorCodes.BadRequest, "unknown id or wrong key");
        var token = NewToken();
        _attested[token] = new RelayMessage { Id = message.Id, Binding = message.Binding };
        return link.SendAsync(new RelayMessage { Op = RelayOps.Attested, Token = token });
    }

    private static string NewToken()
    {
        var bytes = new byte[24];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    private sealed class Pending(Link viewer)
    {
        public Link Viewer { get; } = viewer;
        public TaskCompletionSource<bool> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>One client connection; writes are serialised because viewers push `incoming` onto a host's link.</summary>
    private sealed class Link(TcpClient client) : IDisposable
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        public Stream Stream { get; } = client.GetStream();
        public RelayMessage? Registration { get; set; }

        public async Task SendAsync(RelayMessage message)
        {
            await _writeLock.WaitAsync();
            try { await RelayProtocol.SendAsync(Stream, message, CancellationToken.None); }
            finally { _writeLock.Release(); }
        }

        public Task SendErrorAsync(string code, string text)
            => SendAsync(new RelayMessage { Op = RelayOps.Error, Code = code, Message = text });

        public void Dispose() => client.Close();
    }
}
