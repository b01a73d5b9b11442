// Stand-in for Path.IsPathFullyQualified (.NET Core 2.1+), which net48 and the Polyfill package
// lack; DirectoryLister and FileTransferManager call it. Same rules as .NET: on Windows a drive
// path with a separator ("C:\x") or a UNC/device path ("\\server\x"); elsewhere a path from "/".
internal static class PathFullyQualifiedShim
{
    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            if (Path.DirectorySeparatorChar == '/') return path.Length > 0 && path[0] == '/';
            static bool IsSeparator(char c) => c is '\\' or '/';
            if (path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])) return true;
            return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && IsSeparator(path[2]);
        }
    }
}
