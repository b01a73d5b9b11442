using System.Text.Json.Nodes;
using Xunit;

namespace BrinoRen.Tests;

/// <summary>LocalStore's rules, through LocalStore itself on a temp folder.</summary>
public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so tests running in parallel never share a
    /// store.json.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brinoren-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    private LocalStore Open() => new(_dir);

    [Fact]
    public void DuplicateIdsAreRefused()
    {
        var store = Open();
        store.AddMachine("Office", "123456789", "");
        // The padded ID still collides, so IDs are compared trimmed.
        Assert.Throws<InvalidOperationException>(() => store.AddMachine("Again", " 123456789 ", ""));
        // A fresh Open reads the file, so this checks that the refused add wrote nothing, not just
        // the in-memory list.
        Assert.Single(Open().Machines);
    }

    [Fact]
    public void EditReKeysTheEntryAndForgetsPassword()
    {
        var store = Open();
        store.AddMachine("Office", "111111111", "n");
        store.AddMachine("Home", "222222222", "");
        store.SetMachinePassword("111111111", "secret");
        Assert.Equal("secret", store.GetMachinePassword("111111111"));

        // Re-keying an entry onto an ID another entry already holds is refused like a duplicate
        // add.
        Assert.Throws<InvalidOperationException>(() => store.AddMachine("111111111", "Office", "222222222", "n", ""));
        store.AddMachine("111111111", "Office 2", "333333333", "n2", "bob");
        // Null clears the password, and reading it back then gives an empty string, not null.
        store.SetMachinePassword("333333333", null);

        var reopened = Open();
        var entry = Assert.Single(reopened.Machines, m => m.MachineId == "333333333");
        Assert.Equal(("Office 2", "n2", "bob"), (entry.Name, entry.Notes, entry.UserName));
        Assert.False(reopened.HasMachine("111111111"));
        Assert.Equal("", reopened.GetMachinePassword("333333333"));
    }

    [Fact]
    public void HistoryKeepsTheLast500()
    {
        var store = Open();
        // 501 adds push out the oldest: entry "0" is dropped and "1" comes first.
        for (int i = 0; i < 501; i++) store.AddHistory("m", i.ToString(), "ok");
        var history = Open().History;
        Assert.Equal(500, history.Count);
        Assert.Equal("1", history[0].MachineId);
    }

    [Fact]
    public void DismissedNoticesKeepTheLast20()
    {
        var store = Open();
        // After 21 dismissals the first one, n0, is forgotten while n1 to n20 remain.
        for (int i = 0; i < 21; i++) store.DismissNotice("n" + i);
        var reopened = Open();
        Assert.False(reopened.SeenNotice("n0"));
        Assert.True(reopened.SeenNotice("n1"));
        Assert.True(reopened.SeenNotice("n20"));
    }

    [Fact]
    public void RelayCustomizationAndDefault()
    {
        var store = Open();
        Assert.Equal(LocalStore.DefaultRelayServer, store.RelayServer);
        Assert.False(store.RelayServerCustomized);

        store.SetRelayServer(" relay.test:7000 ");
        var reopened = Open();
        Assert.Equal("relay.test:7000", reopened.RelayServer);
        Assert.True(reopened.RelayServerCustomized);
        Assert.Equal("", reopened.RelayFingerprint);

        // The default written in another case counts as not customized and is stored in its own
        // spelling.
        reopened.SetRelayServer(LocalStore.DefaultRelayServer.ToUpperInvariant());
        Assert.Equal(LocalStore.DefaultRelayServer, Open().RelayServer);
        Assert.False(Open().RelayServerCustomized);

        // A relay in the file that does not parse falls back to the default.
        EditFile(json => { json["RelayServer"] = "no port here"; json["RelayServerCustomized"] = true; });
        Assert.Equal(LocalStore.DefaultRelayServer, Open().RelayServer);
    }

    [Fact]
    public void StoreFromAnotherAccountGetsANewIdAndKey()
    {
        var first = Open();
        first.AddMachine("Office", "123456789", "");
        // Captured before the file is edited, to compare with what the copied store ends up with.
        string installation = first.InstallationId, id = first.RemoteId, key = first.RemoteKey;
        Assert.False(Open().CopiedFromAnotherPc);

        EditFile(json => json["MachineBinding"] = "another account on another PC");
        var copied = Open();
        Assert.True(copied.CopiedFromAnotherPc);
        Assert.NotEqual(id, copied.RemoteId);
        Assert.NotEqual(key, copied.RemoteKey);
        Assert.Equal(installation, copied.InstallationId);
        Assert.Single(copied.Machines);
        // The new binding was written, so the next start is not a copy any more.
        Assert.False(Open().CopiedFromAnotherPc);
    }

    [Fact]
    public void CorruptFileIsSetAside()
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "store.json"), "{ not json");
        var store = Open();
        Assert.NotNull(store.RecoveredBackupPath);
        Assert.Equal("{ not json", File.ReadAllText(store.RecoveredBackupPath!));
        // After the bad file is set aside a new ID is made: nine digits, never starting with zero.
        Assert.Matches("^[1-9][0-9]{8}$", store.RemoteId);
        // Only the open that found the bad file reports the backup.
        Assert.Null(Open().RecoveredBackupPath);
    }

    /// <summary>
    /// Writes store.json directly, so tests can plant values LocalStore itself would not write.
    /// </summary>
    private void EditFile(Action<JsonObject> edit)
    {
        string path = Path.Combine(_dir, "store.json");
        var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        edit(json);
        File.WriteAllText(path, json.ToJsonString());
    }
}
