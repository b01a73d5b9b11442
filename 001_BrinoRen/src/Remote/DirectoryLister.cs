using System;
using System.IO;
using System.Linq;
using BrinoRen.Shared;
using BrinoRen.Unattended;

namespace BrinoRen.Remote;

/// <summary>
/// Resolves the host's filesystem for a folder picker: a listing for a
/// requested directory, or - with no path - roots: the well-known folders
/// first, then the drives.
///
/// Pure enumeration, no state.
/// </summary>
internal static class DirectoryLister
{
    // Large folders (a drive root, node_modules) are cut off at this many entries.
    private const int MaxEntries = 5000;

    /// <summary>
    /// Lists one directory ("" = roots). Unreadable entries are skipped;
    /// an unreadable/missing directory yields a result carrying Error.
    /// Directories first, then files, each alphabetical.
    /// </summary>
    public static DirListResult List(string path)
    {
        // No explicit path: start at the top (well-known folders + drives).
        if (string.IsNullOrWhiteSpace(path)) return ListRoots();

        // Path keeps the request as given, so every error result still shows what was asked for.
        DirListResult result = new()
        {
            Path = path
        };
        try
        {
            // Relative paths are refused, so a listing never depends on this process's current
            // directory.
            if (!Path.IsPathFullyQualified(path))
            {
                result.Error = jc.rz.dE();
                return result;
            }

            DirectoryInfo directoryInfo = new(path);
            if (!directoryInfo.Exists)
            {
                result.Error = jc.rz.de();
                return result;
            }
            // From here on Path is the normalized full name, which the picker echoes back for
            // later requests.
            result.Path = directoryInfo.FullName;
            // A drive root has no parent; the fallback value steers the picker back to the roots
            // page.
            result.Parent = directoryInfo.Parent?.FullName ?? jc.rz.e();

            EnumerationOptions options = new()
            {
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                RecurseSubdirectories = false
            };
            // Hidden and system entries are skipped, and inaccessible children are dropped instead
            // of stopping the enumeration.
            foreach (FileSystemInfo entry in directoryInfo.EnumerateFileSystemInfos(jc.rz.dF(), options))
            {
                // The check runs before the add, so at most MaxEntries entries are kept and Error
                // marks the listing as cut off while the entries stay.
                if (result.Entries.Count >= MaxEntries)
                {
                    result.Error = $"{jc.rz.df()}{MaxEntries}{jc.rz.dG()}";
                    break;
                }
                long size = 0;
                DateTime? lastWriteTime = null;
                // Size or time can fail for a single entry; it is still listed, with size 0 and no
                // modified time.
                try
                {
                    size = entry is FileInfo fileInfo ? fileInfo.Length : 0L;
                    lastWriteTime = entry.LastWriteTime;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                result.Entries.Add(new DirEntry
                {
                    Name = entry.Name,
                    Path = entry.FullName,
                    IsDirectory = entry is DirectoryInfo,
                    Size = size,
                    Modified = lastWriteTime
                });
            }
            // Sorting happens after the cap, so a truncated folder shows the first entries
            // enumerated, not the first alphabetically.
            result.Entries = result.Entries.OrderByDescending(b => b.IsDirectory).ThenBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Any failure keeps the entries gathered so far and reports the exception message.
            result.Error = ex.Message;
        }
        return result;
    }

    // Landing page content: well-known folders that exist, then every drive
    // that answers. A drive may have vanished or denied access; that yields a
    // failure entry for that drive, never a failure of the whole listing.
    private static DirListResult ListRoots()
    {
        DirListResult result = new()
        {
            Path = jc.rz.e(),
            Parent = null
        };
        // Well-known folders come before drives in the order added; AddFolder drops any that are
        // unset or missing.
        AddFolder(result, jc.rz.dg(), UserFolders.Desktop);
        AddFolder(result, jc.rz.dH(), UserFolders.Documents);
        AddFolder(result, jc.rz.dh(), UserFolders.Downloads);
        AddFolder(result, jc.rz.dI(), UserFolders.Pictures);
        foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
        {
            try
            {
                // Drives that are not ready, such as an empty optical drive, are left out
                // entirely.
                if (!driveInfo.IsReady) continue;
                string label = string.IsNullOrWhiteSpace(driveInfo.VolumeLabel) ? jc.rz.di() : driveInfo.VolumeLabel;
                result.Entries.Add(new DirEntry
                {
                    Name = $"{label}{jc.rz.dJ()}{driveInfo.Name.TrimEnd(new[] { '\\' })}{jc.rz.bM()}",
                    Path = driveInfo.RootDirectory.FullName,
                    IsDirectory = true
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A drive that fails still gets an entry, with Path as the bare drive name, so one
                // bad drive never hides the rest.
                result.Entries.Add(new DirEntry { Name = $"{jc.rz.dj()}{driveInfo.Name.TrimEnd(new[] { '\\' })}{jc.rz.bM()}", Path = driveInfo.Name, IsDirectory = true });
            }
        }
        return result;
    }
    /// <summary>
    /// Skips an empty or nonexistent path, so the roots page never offers a dead link.
    /// </summary>
    private static void AddFolder(DirListResult result, string name, string path)
    {
        if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) result.Entries.Add(new DirEntry { Name = name, Path = path, IsDirectory = true });
    }
}
