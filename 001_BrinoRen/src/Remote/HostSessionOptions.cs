using System;
using System.ComponentModel;

namespace BrinoRen.Remote;

/// <summary>
/// Optional callbacks a Host supplies for remote-maintenance requests.
/// </summary>
internal sealed class HostSessionOptions
{
    /// <summary>
    /// Target for marshalling the maintenance callbacks onto a UI thread when set.
    /// </summary>
    public ISynchronizeInvoke? Ui { get; init; }

    /// <summary>Drives SendSAS — sending Ctrl+Alt+Del into the session from a remote viewer.</summary>
    public Func<bool>? SendSas { get; init; }

    public Func<bool>? Reboot { get; init; }

    /// <summary>
    /// The bool argument selects blocking or unblocking; the result reports success.
    /// </summary>
    public Func<bool, bool>? BlockInput { get; init; }

    /// <summary>
    /// Takes two strings and returns success plus an error text.
    /// </summary>
    public Func<string, string, (bool Ok, string Error)>? ElevateWithCredentials { get; init; }

    public string? RelayServer { get; set; }

    public string? RelayFingerprint { get; set; }
}
