namespace BrinoRen;

/// <summary>
/// A verified newer release offer (result Available). The release may carry a signed
/// direct installer download; when it doesn't, the caller falls back to opening the
/// release page.
/// </summary>
internal sealed record AppUpdateRelease(
    System.Version Version,
    System.Uri ReleaseUrl,
    string ReleaseNotes,
    System.Uri? InstallerUrl = null,
    string? InstallerSha256 = null);
