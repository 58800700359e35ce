using HoopConnect.Core;

namespace HoopConnect;

/// <summary>
/// The profile library kept as profiles.json in the data folder. No file yet is an empty library.
/// </summary>
public sealed class ProfileStore(string folder) : IProfileStore
{
    private string FilePath => Path.Combine(folder, "profiles.json");

    public ProfileLibrary Load(bool allowPrompt)
    {
        byte[] data;
        try { data = File.ReadAllBytes(FilePath); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return new ProfileLibrary(); }
        // A file that exists but cannot be read is an access problem, so the page offers authorize.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new ProfileAccessException("没有权限读取已保存的配置。"); }
        return ProfileLibrary.Decode(data);
    }

    /// <summary>
    /// The file must still hold the library as it was loaded; one changed in between (by another
    /// run) is left as it is. The new file replaces the old one whole.
    /// </summary>
    public void Save(ProfileLibrary updated, ProfileLibrary original)
    {
        if (Load(false).Encode() != original.Encode())
            throw new IOException("The saved profiles changed since they were loaded.");
        Directory.CreateDirectory(folder);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, updated.Encode());
        File.Move(temporary, FilePath, true);
    }
}
