using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrinoRen.Remote;
using BrinoRen.Shared;
using BrinoRen.Unattended;

namespace BrinoRen;

/// <summary>
/// Tiny JSON store under %LOCALAPPDATA%\BrinoRen: this client's installation ID,
/// remote ID and key, relay server, trusted host keys, saved machines, recent
/// sessions and settings. Every member takes the lock because several threads
/// share this instance.
/// </summary>
internal sealed class LocalStore : IHostIdentity, IHostKeyStore
{
    private const string BuiltInFallbackRelay = "localhost:7070";
    /// <summary>The most history records kept; older ones are dropped when a new one is added.</summary>
    private const int MaxHistoryEntries = 500;

    /// <summary>Trimmed and uppercased, keeping only ASCII letters, digits and dashes.</summary>
    public static string NormalizeLicenseKey(string? key) =>
        new((key ?? "").Trim().ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());

    /// <summary>A value the build stamps into the assembly metadata, or null.</summary>
    private static string? Deployment(string key) => typeof(LocalStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>The relay address: the deployment's value if it is pinned, else the built-in fallback.</summary>
    private static string ReadDefaultRelayServer()
    {
        string? configured = Deployment("BrinoRenRelayServer");
        return RelayProtocol.TryParseEndpoint(configured, out _, out _) ? configured!.Trim() : BuiltInFallbackRelay;
    }

    private readonly string _filePath;
    private StoreData _data;

    public LocalStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRen"),
            adoptLegacyUnattendedSecret: true)
    {
    }

    /// <param name="adoptLegacyUnattendedSecret">
    /// Run the legacy migration on this folder before opening it. Only the real
    /// %LOCALAPPDATA%\BrinoRen folder does that, so a store built in a temp dir
    /// never touches the real machine's data.
    /// </param>
    public LocalStore(string storeDirectory, bool adoptLegacyUnattendedSecret = false)
    {
        // Migration runs before the folder is created and before store.json is read, so whatever
        // it moves into place is what gets loaded.
        if (adoptLegacyUnattendedSecret)
            LegacyMigration.Run(storeDirectory);
        Directory.CreateDirectory(storeDirectory);
        _filePath = Path.Combine(storeDirectory, "store.json");

        StoreData? loaded = null;
        if (File.Exists(_filePath))
        {
            try
            {
                loaded = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(_filePath), JsonOptions);
            }
            catch (JsonException)
            {
                // handled below
            }

            // Both unreadable JSON and a file without an installation ID count as corrupt. That
            // file is moved aside and a fresh store is built in its place.
            if (loaded == null || string.IsNullOrWhiteSpace(loaded.InstallationId))
            {
                // Keep it as evidence rather than silently discarding it.
                RecoveredBackupPath = $"{_filePath}.corrupt-{DateTime.Now:yyyyMMddHHmmss}";
                // The backup name only goes down to the second, so a second corrupt file set aside
                // within the same second would collide with the first.
                File.Move(_filePath, RecoveredBackupPath);
                loaded = null;
            }
        }

        // A new store also goes through Sanitize, which gives it its remote ID, remote key, relay
        // and recording folder.
        _data = Sanitize(loaded ?? new StoreData
        {
            InstallationId = $"BRINOREN-{Guid.NewGuid():N}".ToUpperInvariant(),
        });
        // A store copied from another Windows account or PC must not keep that
        // one's remote ID and key.
        if (!string.IsNullOrEmpty(_data.MachineBinding) && _data.MachineBinding != MachineTag)
        {
            // The installation ID, saved machines and host keys are kept. Only the remote ID and
            // key that identify this host are replaced.
            _data.RemoteId = GenerateId();
            // 32 random bytes give a 44-character Base64 key.
            _data.RemoteKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            CopiedFromAnotherPc = true;
        }
        // The constructor always saves, so the binding, any regenerated identity and everything
        // Sanitize repaired are written to disk straight away.
        _data.MachineBinding = MachineTag;
        Save(_data);
    }

    public string FilePath => _filePath;

    /// <summary>Non-null when a corrupted store was set aside and a fresh one was created.</summary>
    public string? RecoveredBackupPath { get; }

    /// <summary>
    /// True when store.json carried the wrong machine binding: it was written on
    /// another Windows account or PC, so the remote ID and key in it were
    /// regenerated here.
    /// </summary>
    public bool CopiedFromAnotherPc { get; }

    /// <summary>Which account and which PC this store belongs to.</summary>
    public string MachineTag => MachineIdentity.UserTag;

    public string InstallationId
    {
        get { lock (_gate) return _data.InstallationId; }
    }

    public string RemoteId
    {
        get { lock (_gate) return _data.RemoteId; }
    }

    /// <summary>This client's remote password.</summary>
    public string RemoteKey
    {
        get { lock (_gate) return _data.RemoteKey; }
    }

    /// <summary>The credential this host presents to the relay: its remote key.</summary>
    public string GetIdentityToken() => RemoteKey;

    public string RelayServer
    {
        get { lock (_gate) return _data.RelayServer; }
    }

    /// <summary>
    /// A relay of the user's own has no shipped fingerprint. Returning empty leaves that relay to
    /// trust-on-first-use instead of checking it against the stock relay's key.
    /// </summary>
    public string RelayFingerprint => RelayServerCustomized ? "" : DefaultRelayFingerprint;

    /// <summary>
    /// On after the user sets their own relay; off while following the deployment's.
    /// </summary>
    public bool RelayServerCustomized
    {
        get { lock (_gate) return _data.RelayServerCustomized ?? false; }
    }

    /// <summary>The license key this host presents: the user's own if set, else the build's.</summary>
    public string LicenseKey
    {
        get
        {
            lock (_gate)
                return string.IsNullOrEmpty(_data.LicenseKey) ? DefaultLicenseKey : _data.LicenseKey;
        }
    }

    /// <summary>The user's entry as stored, normalized; empty when tracking the build's key.</summary>
    public string CustomLicenseKey
    {
        get { lock (_gate) return _data.LicenseKey; }
    }

    /// <summary>
    /// Stores the user's key, normalized; a key equal to the build's is stored as
    /// empty so the store keeps tracking the build's key.
    /// </summary>
    public void SetLicenseKey(string? value)
    {
        lock (_gate)
        {
            var normalized = NormalizeLicenseKey(value);
            // Every setter changes a clone and passes it to Save, so a failed write leaves _data
            // untouched.
            var next = Clone(_data);
            // Storing a key equal to the build's as empty means a later build with a different key
            // is picked up without any change here.
            next.LicenseKey = normalized == DefaultLicenseKey ? "" : normalized;
            Save(next);
        }
    }

    /// <summary>
    /// The host key TOFU has accepted for this remote ID, or null on a first
    /// contact. Kept per remote ID, not per address.
    /// </summary>
    public string? GetHostKey(string remoteId)
    {
        // Lookups normalize the ID the same way SetHostKey does before storing it.
        lock (_gate) return _data.HostKeys.TryGetValue(RelayProtocol.NormalizeRemoteId(remoteId), out var fingerprint) ? fingerprint : null;
    }

    string? IHostKeyStore.Load(string remoteId) => GetHostKey(remoteId);

    void IHostKeyStore.Save(string remoteId, string fingerprint) => SetHostKey(remoteId, fingerprint);

    public void SetHostKey(string remoteId, string fingerprint)
    {
        // Normalization happens before validation and matches what GetHostKey looks up, so
        // spellings of one ID map to a single entry. Invalid IDs are dropped without an error.
        remoteId = RelayProtocol.NormalizeRemoteId(remoteId);
        if (!RelayProtocol.IsValidRemoteId(remoteId)) return;

        lock (_gate)
        {
            // An unchanged fingerprint skips the disk write.
            if (_data.HostKeys.TryGetValue(remoteId, out var current) && current == fingerprint) return;
            var next = Clone(_data);
            next.HostKeys[remoteId] = fingerprint;
            Save(next);
        }
    }

    /// <summary>Whether to suggest saving the machine after a connection.</summary>
    public bool SuggestSaveAfterConnection
    {
        get { lock (_gate) return _data.SuggestSaveAfterConnection; }
    }

    /// <summary>Whether the clipboard is shared in newly opened sessions.</summary>
    public bool ClipboardEnabledByDefault
    {
        get { lock (_gate) return _data.ClipboardEnabledByDefault; }
    }

    /// <summary>How many outgoing connections are kept live at once, 1-8.</summary>
    public int MaxConcurrentOutgoing
    {
        get { lock (_gate) return Math.Clamp(_data.MaxConcurrentOutgoing, 1, 8); }
    }

    /// <summary>
    /// The folder new recordings are written to. Always non-empty: an empty value
    /// is replaced by the default folder on load.
    /// </summary>
    public string RecordingFolder
    {
        get { lock (_gate) return _data.RecordingFolder; }
    }

    public IReadOnlyList<MachineEntry> Machines
    {
        // A copy of the list is returned. Every change goes through Clone, so the entries handed
        // out are never modified by the store afterwards.
        get { lock (_gate) return _data.Machines.ToList(); }
    }

    public IReadOnlyList<HistoryEntry> History
    {
        get { lock (_gate) return _data.History.ToList(); }
    }

    /// <summary>Adds a saved machine; its remote ID must not be saved yet.</summary>
    public void AddMachine(string name, string machineId, string notes, string userName = "")
    {
        userName = userName.Trim();
        name = name.Trim();
        machineId = machineId.Trim();
        notes = notes.Trim();

        lock (_gate)
        {
            // Duplicates are checked without regard to letter case and after trimming. An ID
            // differing only in case or surrounding spaces is rejected.
            if (_data.Machines.Any(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A saved machine with that remote ID already exists.");

            var next = Clone(_data);
            next.Machines.Add(new MachineEntry { Name = name, MachineId = machineId, Notes = notes, UserName = userName, AddedAt = DateTime.Now });
            Save(next);
        }
    }

    /// <summary>Saves edits to an existing machine, re-keyed by ID.</summary>
    public void AddMachine(string originalId, string name, string machineId, string notes, string userName)
    {
        userName = userName.Trim();
        name = name.Trim();
        machineId = machineId.Trim();
        notes = notes.Trim();

        lock (_gate)
        {
            // Renaming an entry to its own ID with different letter case is allowed and does not
            // trip the duplicate check.
            if (!string.Equals(originalId, machineId, StringComparison.OrdinalIgnoreCase)
                && _data.Machines.Any(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("A saved machine with that remote ID already exists.");

            var next = Clone(_data);
            // The entry is looked up on the clone, so a missing entry throws before anything is
            // saved.
            var entry = next.Machines.FirstOrDefault(m => string.Equals(m.MachineId, originalId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("That saved machine no longer exists.");
            entry.Name = name;
            entry.MachineId = machineId;
            entry.Notes = notes;
            entry.UserName = userName;
            Save(next);
        }
    }

    /// <summary>Records the time a saved machine was last connected to.</summary>
    public void MarkConnected(string machineId)
    {
        lock (_gate)
        {
            // An unknown ID returns without writing, which avoids touching the file for machines
            // that are not saved.
            if (!_data.Machines.Any(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase)))
                return;

            var next = Clone(_data);
            foreach (var m in next.Machines.Where(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase)))
                m.LastConnectedAt = DateTime.Now;
            Save(next);
        }
    }

    /// <summary>Stores the access password for a saved machine, protected with DPAPI.</summary>
    public void SetMachinePassword(string machineId, string? password)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            var entry = next.Machines.FirstOrDefault(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return;
            // An empty password is stored as empty instead of being protected, so clearing it
            // leaves nothing encrypted behind.
            entry.ProtectedPassword = string.IsNullOrEmpty(password) ? "" : Dpapi.Protect(password);
            Save(next);
        }
    }

    /// <summary>What this computer remembers as access for a saved machine.</summary>
    public string GetMachinePassword(string machineId)
    {
        lock (_gate)
        {
            var entry = _data.Machines.FirstOrDefault(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
            // A machine that is not found passes null to Unprotect.
            return Dpapi.Unprotect(entry?.ProtectedPassword);
        }
    }

    /// <summary>The stored video quality; an unknown value reads as the default.</summary>
    public VideoQuality VideoQuality
    {
        // The stored int is cut down to a byte before the check, so, for example, 257 is read as
        // 1.
        get { lock (_gate) return Enum.IsDefined((VideoQuality)(byte)_data.VideoQuality) ? (VideoQuality)(byte)_data.VideoQuality : VideoQuality.Auto; }
    }

    public void SetVideoQuality(VideoQuality quality)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.VideoQuality = (int)quality;
            Save(next);
        }
    }

    /// <summary>Who may connect to this host.</summary>
    public CallerPolicy CallerPolicy
    {
        get { lock (_gate) return new CallerPolicy(_data.OnlyAllowedCallers, _data.AllowedCallers); }
    }

    public void SetCallerPolicy(bool enabled, IEnumerable<string>? allowed)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.OnlyAllowedCallers = enabled;
            // The IDs are sorted with ordinal comparison so the same list always writes the same
            // file contents.
            next.AllowedCallers = new CallerPolicy(enabled, allowed).AllowedIds.Order(StringComparer.Ordinal).ToList();
            Save(next);
        }
    }

    /// <summary>A notice this copy has shown before, by its caller-chosen key.</summary>
    public bool SeenNotice(string key)
    {
        lock (_gate) return _data.DismissedNotices?.Contains(key, StringComparer.Ordinal) ?? false;
    }

    /// <summary>Remember that <paramref name="key"/> was shown. Bounded to the last 20.</summary>
    public void DismissNotice(string key)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            // Removing and then adding moves a repeated key to the end, making it the newest.
            // Trimming from the front keeps the 20 most recent; with 21 keys, the oldest one is
            // dropped.
            next.DismissedNotices.Remove(key);
            next.DismissedNotices.Add(key);
            if (next.DismissedNotices.Count > 20)
                next.DismissedNotices.RemoveRange(0, next.DismissedNotices.Count - 20);
            Save(next);
        }
    }

    public void SetSuggestSaveAfterConnection(bool value)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.SuggestSaveAfterConnection = value;
            Save(next);
        }
    }

    public void SetClipboardEnabledByDefault(bool value)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.ClipboardEnabledByDefault = value;
            Save(next);
        }
    }

    public void SetMaxConcurrentOutgoing(int value)
    {
        // The limit matches the clamp applied on load and in the getter.
        if (value is < 1 or > 8) throw new ArgumentOutOfRangeException(nameof(value), "1 to 8 due to Parsec limits.");
        lock (_gate)
        {
            var next = Clone(_data);
            next.MaxConcurrentOutgoing = value;
            Save(next);
        }
    }

    public void SetRecordingFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) throw new ArgumentException("A recording folder is required.", nameof(folder));
        // A relative path is resolved against the process's current directory at the time of the
        // call.
        var normalized = Path.GetFullPath(folder.Trim());
        lock (_gate)
        {
            var next = Clone(_data);
            next.RecordingFolder = normalized;
            Save(next);
        }
    }

    public bool HasMachine(string machineId)
    {
        lock (_gate)
            return _data.Machines.Any(m => string.Equals(m.MachineId, machineId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public void RemoveMachine(string machineId)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.Machines.RemoveAll(m => string.Equals(m.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
            Save(next);
        }
    }

    /// <summary>Appends a session record, keeping at most <see cref="MaxHistoryEntries"/>.</summary>
    public void AddHistory(string machineName, string machineId, string result)
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.History.Add(new HistoryEntry { MachineName = machineName, MachineId = machineId, OccurredAt = DateTime.Now, Result = result });
            // Entries are appended in time order, so trimming from the front drops the oldest. For
            // example, the 501st record removes exactly one.
            if (next.History.Count > MaxHistoryEntries)
                next.History.RemoveRange(0, next.History.Count - MaxHistoryEntries);
            Save(next);
        }
    }

    /// <summary>Sets the relay; the deployment's own address, or a locked relay, means following the deployment.</summary>
    public void SetRelayServer(string value)
    {
        lock (_gate)
        {
            // When the relay is locked, the caller's value is ignored and the deployment's relay
            // is stored.
            value = RelayLocked ? DefaultRelayServer : value.Trim();
            var next = Clone(_data);
            // Entering the deployment's address, in any letter case, counts as going back to the
            // default, not as a custom relay.
            bool customized = !string.Equals(value, DefaultRelayServer, StringComparison.OrdinalIgnoreCase);
            next.RelayServerCustomized = customized;
            next.RelayServer = customized ? value : DefaultRelayServer;
            Save(next);
        }
    }

    /// <summary>Replaces this client's remote ID with a fresh one and returns it.</summary>
    public string RegenerateRemoteId()
    {
        lock (_gate)
        {
            var next = Clone(_data);
            next.RemoteId = GenerateId();
            Save(next);
            return next.RemoteId;
        }
    }

    /// <summary>When true the deployment's relay cannot be changed.</summary>
    public static bool RelayLocked { get; } = string.Equals(
        Deployment("BrinoRenRelayLocked"), "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>The deployment's relay -- what "Use default" returns to and what a fresh install starts from.</summary>
    public static string DefaultRelayServer { get; } = ReadDefaultRelayServer();

    /// <summary>
    /// The TOFU fingerprint this build ships, so the very first connection to the
    /// stock relay is already checked instead of trusted first. Empty when the
    /// build does not set one. Kept as the build gives it, so that a mistyped one makes the
    /// connection refuse the relay instead of falling back to plain TCP.
    /// </summary>
    public static string DefaultRelayFingerprint { get; } = Deployment("BrinoRenRelayFingerprint")?.Trim() ?? "";

    /// <summary>
    /// The license key this build presents, normalized. Empty for an ordinary install.
    /// </summary>
    public static string DefaultLicenseKey { get; } = NormalizeLicenseKey(Deployment("BrinoRenLicenseKey"));

    /// <summary>
    /// Repairs whatever was loaded from disk and enforces the deployment rules: a
    /// relay that does not parse, is not marked as the user's own, or is locked by
    /// the deployment is replaced by the deployment's relay.
    /// </summary>
    private static StoreData Sanitize(StoreData loaded)
    {
        loaded.Machines = (loaded.Machines ?? []).Where(m => m != null).ToList();
        loaded.LicenseKey = NormalizeLicenseKey(loaded.LicenseKey);
        // Entries with an invalid remote ID or an empty fingerprint are dropped. The dictionary is
        // rebuilt with the ordinal comparer that Clone also uses.
        loaded.HostKeys = (loaded.HostKeys ?? new Dictionary<string, string>()).Where(kv => RelayProtocol.IsValidRemoteId(kv.Key) && !string.IsNullOrEmpty(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        loaded.History = (loaded.History ?? []).Where(h => h != null).ToList();
        loaded.RecordingFolder = string.IsNullOrWhiteSpace(loaded.RecordingFolder)
            ? SessionRecorder.DefaultFolder
            : loaded.RecordingFolder;
        // This repairs a stored 0, or a value out of range, from a hand-edited file.
        loaded.MaxConcurrentOutgoing = Math.Clamp(loaded.MaxConcurrentOutgoing, 1, 8);

        foreach (var machine in loaded.Machines)
        {
            machine.Name ??= "";
            machine.MachineId ??= "";
            machine.Notes ??= "";
            machine.UserName ??= "";
            machine.ProtectedPassword ??= "";
        }

        foreach (var entry in loaded.History)
        {
            entry.MachineName ??= "";
            entry.MachineId ??= "";
            entry.Result ??= "";
        }

        if (!RelayProtocol.IsValidRemoteId(loaded.RemoteId))
            loaded.RemoteId = GenerateId();
        if (string.IsNullOrEmpty(loaded.RemoteKey))
            loaded.RemoteKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        bool parsed = RelayProtocol.TryParseEndpoint(loaded.RelayServer, out _, out _);
        // Without a stored flag, recover the intent from the value itself: a relay
        // that parses and is neither the built-in fallback nor the deployment
        // default is one the user deliberately set.
        loaded.RelayServerCustomized ??= parsed
            && !string.Equals(loaded.RelayServer, BuiltInFallbackRelay, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(loaded.RelayServer, DefaultRelayServer, StringComparison.OrdinalIgnoreCase);
        // A locked deployment overrides even a relay the user deliberately set. Changing the flag
        // alone is not enough, because the address is reset too.
        if (!parsed || loaded.RelayServerCustomized != true || RelayLocked)
        {
            // The default is resolved once per process, so a store follows whatever relay the
            // current build carries.
            loaded.RelayServer = DefaultRelayServer;
            loaded.RelayServerCustomized = false;
        }
        return loaded;
    }

    /// <summary>
    /// Remote IDs are nine digits, from 100000000 to 999999999. The upper bound of GetInt32 is
    /// exclusive.
    /// </summary>
    private static string GenerateId() =>
        RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();

    /// <summary>Writes <paramref name="data"/> before updating memory, so a failed write cannot leave a change that only exists for the current process.</summary>
    private void Save(StoreData data)
    {
        var json = JsonSerializer.Serialize(data, JsonOptions);
        // The temp file gets a unique name in the same folder, so two writers never share a temp
        // file. Keeping it next to store.json also keeps the rename on one volume.
        var tempPath = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempPath, json);
            // File.Replace needs the destination to exist already. The first save of a new store
            // goes through File.Move instead.
            if (File.Exists(_filePath))
                File.Replace(tempPath, _filePath, null);
            else
                File.Move(tempPath, _filePath);
        }
        finally
        {
            // If the write or replace failed, do not leave the temporary file in
            // the store directory.
            if (File.Exists(tempPath))
            {
                try
                {
                    // Failing to clean up is ignored, so the original exception from the write or
                    // replace is the one that reaches the caller.
                    File.Delete(tempPath);
                }
                catch (IOException)
                {
                }
            }
        }
        // Memory changes only after the file is in place. If serializing, writing or replacing
        // throws, _data still holds the last state that reached disk, and the caller's clone is
        // simply dropped.
        _data = data;
    }

    /// <summary>A deep enough copy of the root object graph for a simple transaction.</summary>
    private static StoreData Clone(StoreData data) => new()
    {
        InstallationId = data.InstallationId,
        RemoteId = data.RemoteId,
        RemoteKey = data.RemoteKey,
        RelayServer = data.RelayServer,
        RelayServerCustomized = data.RelayServerCustomized,
        LicenseKey = data.LicenseKey,
        HostKeys = new Dictionary<string, string>(data.HostKeys, StringComparer.Ordinal),
        MachineBinding = data.MachineBinding,
        SuggestSaveAfterConnection = data.SuggestSaveAfterConnection,
        ClipboardEnabledByDefault = data.ClipboardEnabledByDefault,
        MaxConcurrentOutgoing = data.MaxConcurrentOutgoing,
        RecordingFolder = data.RecordingFolder,
        VideoQuality = data.VideoQuality,
        OnlyAllowedCallers = data.OnlyAllowedCallers,
        AllowedCallers = data.AllowedCallers.ToList(),
        DismissedNotices = (data.DismissedNotices ?? []).ToList(),
        Machines = data.Machines.Select(m => new MachineEntry
        {
            Name = m.Name, MachineId = m.MachineId, Notes = m.Notes, UserName = m.UserName,
            ProtectedPassword = m.ProtectedPassword, GroupName = m.GroupName, AddedAt = m.AddedAt, LastConnectedAt = m.LastConnectedAt,
        }).ToList(),
        History = data.History.Select(h => new HistoryEntry
        {
            MachineName = h.MachineName, MachineId = h.MachineId, OccurredAt = h.OccurredAt, Result = h.Result,
        }).ToList(),
    };

    private readonly System.Threading.Lock _gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
