namespace BrinoRen.Remote;

/// <summary>
/// One host folder listing as <see cref="DirectoryLister"/> builds it and as it travels in a
/// <c>DirListResult</c> message (JSON). An empty Path means the roots page.
/// </summary>
internal sealed class DirListResult
{
    public string Path { get; set; } = "";
    /// <summary>The folder above; null on the roots page.</summary>
    public string? Parent { get; set; }
    /// <summary>Set when the folder could not be read or the listing was cut off.</summary>
    public string? Error { get; set; }
    public List<DirEntry> Entries { get; set; } = new();
}

/// <summary>One file or folder in a <see cref="DirListResult"/>.</summary>
internal sealed class DirEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
}
