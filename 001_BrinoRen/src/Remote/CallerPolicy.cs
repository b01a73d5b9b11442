/*
 * Decides whether a verified caller id may connect: with OnlyAllowed off every caller passes,
 * otherwise only ids in the normalized allowlist do. Parse and ParseInvalid split user text on
 * newlines, commas and semicolons, ignore anything after '#', and sort entries into valid
 * normalized ids and rejected raw entries.
 */
using BrinoRen.Shared;

namespace BrinoRen.Remote;

/// <summary>Who may connect to this machine.</summary>
sealed class CallerPolicy
{
    /// <summary>
    /// Lets any caller in, even one with a null id.
    /// </summary>
    public static CallerPolicy Everyone { get; } = new(onlyAllowed: false, []);

    public CallerPolicy(bool onlyAllowed, IEnumerable<string> allowedIds)
    {
        OnlyAllowed = onlyAllowed;
        // Stored normalized with invalid ids dropped; the ordinal match means Allows must receive
        // an id in the same normalized form.
        AllowedIds = new HashSet<string>(
            allowedIds.Select(RelayProtocol.NormalizeRemoteId).Where(RelayProtocol.IsValidRemoteId),
            StringComparer.Ordinal);
    }

    public bool OnlyAllowed { get; }
    public IReadOnlySet<string> AllowedIds { get; }

    /// <summary>
    /// When OnlyAllowed is on, a caller without a verified id is always denied.
    /// </summary>
    public bool Allows(string? verifiedId) => !OnlyAllowed
        || (verifiedId is not null && AllowedIds.Contains(verifiedId));

    /// <summary>The line the host shows for a denied caller — what shows up in
    /// logs, so it must never contain the allowlist itself.</summary>
    public static string DeniedReason(string? verifiedId) => verifiedId is null
        ? jc.rz.Dl()
        : jc.rz.Dk() + RelayProtocol.FormatRemoteId(verifiedId) + jc.rz.DL();

    /// <summary>
    /// Duplicates that normalize to the same id collapse to one, and the first occurrence keeps its
    /// place.
    /// </summary>
    public static List<string> Parse(string text) =>
        text.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(entry => RelayProtocol.NormalizeRemoteId(entry.Split('#')[0]))
            .Where(RelayProtocol.IsValidRemoteId)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Entries that are only a '#' comment are neither accepted nor reported.
    /// </summary>
    public static List<string> ParseInvalid(string text) =>
        text.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(entry => entry.Split('#')[0].Trim().Length > 0
                && !RelayProtocol.IsValidRemoteId(RelayProtocol.NormalizeRemoteId(entry.Split('#')[0])))
            .ToList();

    /// <summary>Canonical allowlist text: one fingerprint per line.</summary>
    public static string Format(IEnumerable<string> ids) =>
        string.Join(Environment.NewLine, ids.Select(RelayProtocol.FormatRemoteId));
}
