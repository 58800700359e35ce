namespace HoopCore;

/// <summary>The normal per-user install arrangement, derived rather than remembered.</summary>
public sealed record HoopInstallPaths(string InstallRoot, string Executable, string ConnectModule, string DataRoot) {
    /// <summary>The installer's Local AppData folder when no per-process test root is supplied.</summary>
    public static HoopInstallPaths Default => For(LocalAppData);

    /// <summary>Rules for the assembly actually running in a compatible per-user copy layout.</summary>
    public static HoopInstallPaths Running => ForCopy(AppContext.BaseDirectory, LocalAppData);

    /// <summary>Exact Local AppData layout for tests and the ordinary default path.</summary>
    public static HoopInstallPaths For(string localAppData) =>
        ForCopy(Path.Combine(localAppData, "Programs", "Hoop", "current"), localAppData);

    /// <summary>Same rule for another copy while preserving its sibling Connect/data relationship.</summary>
    public static HoopInstallPaths ForCopy(string folder, string localAppData) {
        // Trimming a trailing separator keeps InstallRoot comparable whether the folder came with
        // or without one, as AppContext.BaseDirectory usually does.
        string root = Path.TrimEndingDirectorySeparator(folder);
        // Connect lives beneath the copy, while data always sits under Local AppData\Hoop, so
        // every copy shares one data folder.
        return new(root, Path.Combine(root, "Hoop.exe"), Path.Combine(root, "Connect", "hoop-connect.exe"),
            Path.Combine(localAppData, "Hoop"));
    }

    /// <summary>
    /// Read on each access, never cached.
    /// </summary>
    static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}

/// <summary>Ordinary filesystem probe; errors keep Hoop's historical false/zero results.</summary>
public sealed class HoopInstallProbe : IHoopInstallProbe
{
    /// <summary>
    /// File.Exists reports false rather than throwing on bad paths or denied access.
    /// </summary>
    public bool FileExists(string path) => File.Exists(path);
    public long FileSize(string path)
    {
        // Only IOException maps to 0, including a missing file; other errors such as access denied
        // propagate.
        try { return new FileInfo(path).Length; }
        catch (IOException) { return 0; }
    }
    public bool EnsureDirectory(string path)
    {
        // Returns true when the folder already exists as well; only IO and access errors become
        // false.
        try { Directory.CreateDirectory(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}

/// <summary>A user-visible import failure.</summary>
public sealed class HoopImportException(string message) : Exception(message) { }
