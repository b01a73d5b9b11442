using System.Runtime.InteropServices;

namespace BrinoRen.Unattended;

/// <summary>
///     A differenza di <see cref="Environment.GetFolderPath(Environment.SpecialFolder)" />, che risolve il profilo di chi
///     esegue il processo, questa classe interroga Shell32 per l’utente che ha davvero effettuato l’accesso.
/// </summary>
internal static class UserFolders
{
    /// <summary>
    ///     Se impostato, i percorsi vengono risolti per l’utente che ha effettuato l’accesso: stanno nel suo profilo.
    /// </summary>
    public static bool UseConsoleUser
    {
        get;
        set;
    }

    /// <summary>Directory di lavoro: la cartella temporanea, oppure quella di BrinoRen nel profilo locale dell’utente connesso.</summary>
    public static string Temp =>
        !UseConsoleUser
            ? Path.GetTempPath()
            : KnownFolder(LocalAppDataId) is { } local
                ? Path.Combine(local, "BrinoRen")
                : Path.GetTempPath();

    public static string Desktop => KnownFolder(DesktopId, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.CommonDesktopDirectory);

    public static string Documents => KnownFolder(DocumentsId, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.CommonDocuments);

    public static string Pictures => KnownFolder(PicturesId, Environment.SpecialFolder.MyPictures, Environment.SpecialFolder.CommonPictures);

    public static string Downloads
    {
        get
        {
            if (!UseConsoleUser)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }

            // With no known-folder result, the path is built from USERPROFILE, and from the drive
            // root when that variable is also unset.
            return KnownFolder(DownloadsId) ?? Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? "C:\\", "Downloads");
        }
    }

    private static string KnownFolder(Guid id, Environment.SpecialFolder fallback, Environment.SpecialFolder sharedFallback)
    {
        if (!UseConsoleUser)
        {
            return Environment.GetFolderPath(fallback);
        }

        // Se Shell32 non trova la cartella dell’utente, si ripiega sull’equivalente condiviso.
        return KnownFolder(id) ?? Environment.GetFolderPath(sharedFallback);
    }

    /// <summary>
    /// Returns null when there is no console user, when Shell32 reports a failure, or when it gives
    /// an empty path.
    /// </summary>
    private static string? KnownFolder(Guid id)
    {
        // Senza un utente connesso non c’è un profilo da interrogare.
        if (!UnattendedNative.WTSQueryUserToken(UnattendedNative.GetConsoleSessionId(), out var token))
        {
            return null;
        }

        try
        {
            // Any nonzero HRESULT counts as not found, so the caller falls back to another path.
            if (UnattendedNative.SHGetKnownFolderPath(in id, 0, token, out var raw) != 0)
            {
                return null;
            }

            try
            {
                var path = Marshal.PtrToStringUni(raw);
                return string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path);
            }
            finally
            {
                // Shell32 allocates the string with the COM allocator, so it is freed here even
                // when the conversion throws.
                Marshal.FreeCoTaskMem(raw);
            }
        }
        finally
        {
            // The token is closed on every path after a successful query, including the early
            // returns.
            UnattendedNative.CloseHandle(token);
        }
    }

    // I GUID dei FOLDERID_* di ShlObj_core.h.
    private static readonly Guid DesktopId = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid DocumentsId = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid PicturesId = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid LocalAppDataId = new("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
}
