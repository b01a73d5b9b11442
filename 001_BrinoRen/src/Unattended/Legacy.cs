namespace BrinoRen.Unattended;

/// <summary>
/// Service registrations left by earlier installs of the unattended mode. This build has no
/// predecessor with another registration, so there is never anything to find or dismiss.
/// </summary>
internal static class Legacy
{
    /// <summary>True when an earlier install's service is registered on this machine.</summary>
    public static bool IsInstalled() => false;

    /// <summary>
    /// Dismisses every legacy registration <paramref name="filter"/> accepts (all when null), adds
    /// each dismissed one's id to <paramref name="dismissedIds"/> and returns how many there were.
    /// </summary>
    public static int DismissAll(Predicate<string>? filter, List<string> dismissedIds) => 0;
}
