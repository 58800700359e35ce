/*
 * Manages a per-user Windows install laid out as version folders under
 * LocalApplicationData\Programs\Hoop, with a `current` directory junction selecting the live one.
 * Installer.Run copies the running copy into versions and runs that copy's self-check. It then
 * repoints `current` through mklink and confirms the switch by asking `current` for its version,
 * relinking the previous target on failure. After a switch it writes shortcuts, the uninstall
 * entry and, through the installed executable, the URL scheme registration, then prunes the other
 * version folders. InstalledCopy lets a running process detect a rebuilt installed copy by
 * comparing module version IDs and start it, and Uninstaller reverses the registry, shortcut and
 * folder changes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Hoop;

/// Exact installed-version files. Physical parents are always Programs/versions;
/// current/previous are explicit aliases, never the runtime version directory.
public static class InstalledCopy {
    /// <summary>
    /// Every other location here derives from this root, so changing it moves current, versions,
    /// the shortcut target and the uninstall entry together.
    /// </summary>
    public static string ProgramsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs",
        "Hoop");
    /// <summary>
    /// `current` is the junction that Installer.Link repoints; launching and shortcuts go through
    /// it, so a version switch needs no other update.
    /// </summary>
    public static string CurrentFolder => Path.Combine(ProgramsFolder, "current");
    public static string VersionsFolder => Path.Combine(ProgramsFolder, "versions");
    public static string CurrentExecutable => Path.Combine(CurrentFolder, "Hoop.exe");
    private static string CurrentManagedAssembly => Path.Combine(CurrentFolder, "Hoop.dll");
    /// <summary>
    /// Lazy, so the hash is computed on the first read of LoadedExecutableHash rather than at
    /// startup, and every later read returns that first result.
    /// </summary>
    private static readonly Lazy<string?> RunningHash = new(ReadRunningHash);

    /// This process' exact executable bytes. Captured without opening a second
    /// writer, so an atomic replacement afterwards cannot enter the running process.
    public static string? LoadedExecutableHash => RunningHash.Value;

    /// Module identity embedded when the running copy was compiled. Unlike a
    /// load timestamp, this stays stable for an unchanged file and changes for
    /// every rebuilt update.
    public static Guid? LoadedModuleId =>
        Assembly.GetEntryAssembly()?.ManifestModule.ModuleVersionId;

    /// Compares current managed identities. Equality is a clean no-op.
    /// Unreadable/missing candidates are explicit negatives.
    public static bool HasInstalledReplacement() {
        try {
            // The entry assembly's own MVID is the baseline and Hoop.dll under `current` is the
            // candidate.
            return IsReplacement(CurrentManagedAssembly, LoadedModuleId);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    /// <summary>
    /// Reads the MVID straight from the file's metadata through PEReader instead of loading it as
    /// an assembly. A missing file, a file without metadata, or one that fails to open or parse
    /// gives null rather than an exception.
    /// </summary>
    public static Guid? ReadModuleId(string path) {
        try {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            using var pe = new PEReader(stream, PEStreamOptions.LeaveOpen);
            if (!pe.HasMetadata) return null;
            var metadata = pe.GetMetadataReader();
            var definition = metadata.GetModuleDefinition();
            // Mvid is a handle into the metadata GUID heap; GetGuid turns it into the actual
            // value.
            return metadata.GetGuid(definition.Mvid);
        } catch (Exception ex) when (ex is BadImageFormatException or IOException
            or UnauthorizedAccessException or InvalidOperationException) {
            return null;
        }
    }

    /// A replacement is the running MVID differing from a readable candidate.
    public static bool IsReplacement(string path, Guid? loadedModuleId) {
        // Example: loaded A with candidate B gives true, and loaded A with candidate A gives
        // false. A null on either side, such as an unreadable candidate or no entry assembly,
        // gives false, so a read failure never counts as an update.
        var candidate = ReadModuleId(path);
        return loadedModuleId is { } loaded && candidate is { } installed && loaded != installed;
    }

    /// Self-check of the replacement detection against same, different,
    /// corrupt and missing candidates.
    public static void RunInstalledUpdateCheck() {
        var running = Assembly.GetEntryAssembly()?.Location;
        // The throw inside the conditional fails the check at once on an empty location or
        // unreadable MVID, and guarantees running is non-empty before File.Copy uses it.
        Guid expected = !string.IsNullOrEmpty(running) && ReadModuleId(running) is { } known
            ? known : throw new SelfCheckException("当前 Hoop 程序集无法读取 MVID");
        // A GUID-named folder under the temp directory keeps concurrent runs apart; the finally
        // block removes it whatever the outcome.
        var work = Path.Combine(Path.GetTempPath(), "hoop-installed-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try {
            var sameCopy = Path.Combine(work, "valid.dll");
            File.Copy(running, sameCopy);
            // Case one: a byte-identical copy carries the same MVID, so it must not count as a
            // replacement.
            if (IsReplacement(sameCopy, expected))
                throw new SelfCheckException("同一程序集被误报为更新");
            // Case two: the same file against a random loaded ID must count, proving a differing
            // MVID is detected.
            if (!IsReplacement(sameCopy, Guid.NewGuid()))
                throw new SelfCheckException("不同 MVID 未被识别为更新");
            var corrupt = Path.Combine(work, "corrupt.dll");
            // Case three: a three-byte file must read as no replacement, which holds when
            // ReadModuleId yields null for it.
            File.WriteAllBytes(corrupt, [0x4d, 0x5a, 0]);
            if (IsReplacement(corrupt, expected)) throw new SelfCheckException("损坏候选被误报为更新");
            // Case four: a path that was never created must read as no replacement.
            if (IsReplacement(Path.Combine(work, "missing.dll"), expected))
                throw new SelfCheckException("缺失候选被误报为更新");
        } finally {
            // Cleanup errors are swallowed so they never mask a self-check exception or turn a
            // passing check into a failure.
            try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// Starts the installed copy through `current`, never the runtime
    /// version directory.
    public static bool LaunchCurrent(IReadOnlyList<string> arguments) {
        try {
            // Shell execution starts the program from `current`. The result only says whether
            // Process.Start returned a process object, not whether the launched copy ran properly.
            // Start failures of the listed kinds give false.
            var info = new ProcessStartInfo(CurrentExecutable) {
                UseShellExecute = true,
                WorkingDirectory = CurrentFolder
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            return process is not null;
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            return false;
        }
    }

    /// Best-effort startup evidence: the physical version actually executed.
    public static void WriteRuntimeReceipt(string version) {
        try {
            Directory.CreateDirectory(HoopSettings.Folder);
            // Records the physical version folder `current` resolved to when the receipt was
            // written; when `current` is not a link this is null.
            var physical = new DirectoryInfo(CurrentFolder).ResolveLinkTarget(true)?.FullName;
            var receipt = new {
                processId = Environment.ProcessId,
                version,
                moduleVersionId = Assembly.GetEntryAssembly()?.ManifestModule.ModuleVersionId.ToString("D"),
                executableSha256 = LoadedExecutableHash,
                directory = physical,
                startedAtUtc = DateTimeOffset.UtcNow
            };
            // Writing a .tmp sibling and then moving it over the target means runtime-build.json
            // is replaced by a fully written file rather than filled in place.
            var path = Path.Combine(HoopSettings.Folder, "runtime-build.json");
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(receipt));
            File.Move(temporary, path, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            // A receipt must never prevent the editor from opening.
        }
    }

    private static string? ReadRunningHash() {
        try {
            var path = Assembly.GetEntryAssembly()?.Location;
            // An empty entry location or a file that no longer exists yields null instead of a
            // hash.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // SHA-256 over the whole file stream, rendered as 64 lowercase hex characters.
            return Convert.ToHexStringLower(SHA256.HashData(stream));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }

    /// The installed executable, or null when nothing is installed or this
    /// process already runs from `current` or its target.
    public static string? Replacement() {
        try {
            // Without an installed executable there is nothing to hand over to.
            if (!File.Exists(CurrentExecutable)) return null;
            // Both the junction path and its resolved target count as installed, compared
            // case-insensitively. Example: a base directory of ...\versions\2.1\ normalises to
            // ...\versions\2.1, which equals Resolve(current) when current points there, so the
            // result is null.
            var here = Normalise(AppContext.BaseDirectory);
            return new[] { Normalise(CurrentFolder), Normalise(Resolve(CurrentFolder)) }
                .Any(installed => string.Equals(here, installed, StringComparison.OrdinalIgnoreCase))
                ? null : CurrentExecutable;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Same launch pattern as LaunchCurrent, but for any executable, using that executable's own
    /// folder as the working directory; false when Process.Start returns null or throws one of the
    /// listed exceptions.
    /// </summary>
    public static bool HandOver(string executable, IReadOnlyList<string> arguments) {
        try {
            var info = new ProcessStartInfo(executable) {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? "."
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            return process is not null;
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            return false;
        }
    }

    /// <summary>
    /// Follows a chain of links to its final target; a folder that is not a link returns its own
    /// full path.
    /// </summary>
    internal static string Resolve(string folder) {
        var directory = new DirectoryInfo(folder);
        return directory.ResolveLinkTarget(true)?.FullName ?? directory.FullName;
    }

    /// <summary>
    /// Full path without a trailing separator, so C:\a\ and C:\a compare equal.
    /// </summary>
    private static string Normalise(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}

/// Installs this copy as a new version and switches `current` to it.
public static class Installer {
    public static int Run(string version, IReadOnlyList<string> arguments) {
        // The whole argument list is scanned, so --no-launch may appear in any position.
        var launch = !arguments.Contains("--no-launch");
        var self = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        // Launched through `current`, this copy is the version folder that the link points at.
        self = Path.TrimEndingDirectorySeparator(InstalledCopy.Resolve(self));
        // Running the installer from the version folder it would install into returns 0 without
        // touching anything.
        var target = Path.Combine(InstalledCopy.VersionsFolder, version);
        if (string.Equals(self, Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)),
                StringComparison.OrdinalIgnoreCase)) {
            Console.WriteLine($"install: this copy is already the installed version {version}.");
            return 0;
        }
        // An existing folder of that name, which is not this copy, is left alone. The new copy
        // instead gets a suffix of the first eight hex characters of a new GUID, e.g. 2.1 becomes
        // 2.1- plus those eight characters.
        if (Directory.Exists(target)) target += "-" + Guid.NewGuid().ToString("N")[..8];
        string? previous = null;
        try {
            Directory.CreateDirectory(InstalledCopy.VersionsFolder);
            // previous is the physical folder `current` resolves to before the switch. It stays
            // null on a first install or when `current` is a plain directory. It drives both
            // rollback and the Desktop shortcut choice.
            if (Directory.Exists(InstalledCopy.CurrentFolder))
                previous = new DirectoryInfo(InstalledCopy.CurrentFolder).ResolveLinkTarget(true)?.FullName;
            Copy(self, target);
            // RestoreShared works on the copy, so its IOException for a bad manifest name lands in
            // the catch below and fails the install before any switch.
            RestoreShared(target);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // The candidate is not yet the launch target; current remains live.
            Console.Error.WriteLine("install: 复制失败，已安装的版本未改变。" + ex.Message);
            return 1;
        }
        var candidate = Path.Combine(target, "Hoop.exe");
        // The candidate must exit 0 from its own folder with --self-check; Exit reports a start
        // failure as 1, which also counts as a failed check.
        if (Exit(candidate, "--self-check") != 0) {
            TryDelete(target);
            Console.Error.WriteLine("install: the new version failed its self-check; the installed version is unchanged.");
            return 1;
        }
        if (!Link(InstalledCopy.CurrentFolder, target)) {
            // Link deletes the old junction before running mklink, so a failed mklink can leave no
            // `current` at all; only in that case is the previous target relinked.
            if (previous is not null && !Directory.Exists(InstalledCopy.CurrentFolder))
                Link(InstalledCopy.CurrentFolder, previous);
            TryDelete(target);
            Console.Error.WriteLine("install: could not switch `current`; the installed version is unchanged.");
            return 1;
        }
        // Verify the switch through `current` itself.
        var reported = Read(InstalledCopy.CurrentExecutable, "--version");
        if (reported != version) {
            if (previous is not null) Link(InstalledCopy.CurrentFolder, previous);
            Console.Error.WriteLine($"install: current reports '{reported}', expected {version}; rolled back.");
            return 1;
        }
        // The Desktop shortcut is added only when no previous installation was found.
        Shortcuts.Create(previous is null);
        Uninstaller.Register(version);
        // Registration runs inside the installed process, because LinkRegistration.Executable
        // builds its command from the base directory of whichever process calls it.
        Exit(InstalledCopy.CurrentExecutable, "--register-links");
        // Keep current and the rollback target.
        Prune([target, previous]);
        Console.WriteLine($"Installed Hoop {version}. Previous version kept at: {previous ?? "(none)"}");
        // Launch errors are swallowed, so the return code reflects only the install.
        if (launch) Launch();
        return 0;
    }

    /// Removes every version folder except the kept ones, so the previously
    /// installed version may still be restored.
    private static void Prune(string?[] keep) {
        try {
            foreach (var folder in Directory.GetDirectories(InstalledCopy.VersionsFolder)) {
                if (keep.Any(kept => kept is not null &&
                    string.Equals(Physical(kept), Physical(folder), StringComparison.OrdinalIgnoreCase)))
                    continue;
                TryDelete(folder);
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Pruning is housekeeping, never a reason to leave a successful install failed.
        }
    }

    /// Maps a path under the versions folder through that folder's link target.
    private static string Physical(string folder) {
        // Example: if versions links to D:\store, ...\versions\2.1 maps to D:\store\2.1. A path
        // outside versions, or a versions folder that is not a link, comes back normalised but
        // otherwise unchanged.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstalledCopy.VersionsFolder));
        var resolved = new DirectoryInfo(root).ResolveLinkTarget(true)?.FullName;
        // The separator after root keeps a sibling such as versions-old from matching the prefix.
        return resolved is not null && path.StartsWith(root + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(resolved, Path.GetRelativePath(root, path))
            : path;
    }

    /// <summary>
    /// Starts the program through `current` with no arguments, the same way a shortcut does.
    /// </summary>
    private static void Launch() {
        try {
            using var process = Process.Start(new ProcessStartInfo(InstalledCopy.CurrentExecutable) {
                UseShellExecute = true,
                WorkingDirectory = InstalledCopy.CurrentFolder
            });
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            // The install succeeded; launch is a courtesy.
        }
    }

    /// <summary>
    /// Directories are created first so empty subfolders are reproduced; files overwrite existing
    /// ones, and any error propagates to Run's catch.
    /// </summary>
    private static void Copy(string source, string target) {
        Directory.CreateDirectory(target);
        foreach (var directory in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)), true);
    }

    /// Copies each file listed in Connect\shared-with-hoop.txt from the version
    /// root into Connect. A version without that manifest is left as it is.
    private static void RestoreShared(string target) {
        // Only bare file names pass; a name with a directory part, such as ..\x.dll, throws. A
        // listed file missing from the version root also throws from File.Copy, and Run reports
        // either case as a failed copy.
        var manifest = Path.Combine(target, "Connect", "shared-with-hoop.txt");
        if (!File.Exists(manifest)) return;
        foreach (var raw in File.ReadAllLines(manifest)) {
            var name = raw.Trim();
            if (name.Length == 0) continue;
            if (Path.GetFileName(name) != name)
                throw new IOException("unsafe name in shared-with-hoop.txt: " + name);
            File.Copy(Path.Combine(target, name), Path.Combine(target, "Connect", name), true);
        }
    }

    /// Points the junction at the target; a real directory in its place is never replaced.
    private static bool Link(string link, string target) {
        // Only a reparse point is removed; the non-recursive Directory.Delete removes the junction
        // itself without touching the contents of its target.
        if (Directory.Exists(link)) {
            var information = new DirectoryInfo(link);
            if ((information.Attributes & FileAttributes.ReparsePoint) == 0) return false;
            Directory.Delete(link);
        }
        // mklink is a cmd builtin, hence the cmd /c route; success needs both exit code 0 and the
        // link actually present afterwards.
        return Command($"mklink /J \"{link}\" \"{target}\"") == 0 && Directory.Exists(link);
    }

    /// <summary>
    /// Runs one line through cmd /c and waits for it; a failure to start is reported as exit code
    /// 1.
    /// </summary>
    private static int Command(string line) {
        try {
            using var process = Process.Start(new ProcessStartInfo("cmd.exe") {
                UseShellExecute = false,
                CreateNoWindow = true,
                Arguments = "/c " + line
            });
            if (process is null) return 1;
            process.WaitForExit();
            return process.ExitCode;
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            return 1;
        }
    }

    /// <summary>
    /// Recursive delete that skips missing folders and swallows IO and access errors, so callers
    /// can use it as best-effort cleanup.
    /// </summary>
    private static void TryDelete(string folder) {
        try {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Runs the executable hidden and waits for it. A return of 1 means either a real exit code of
    /// 1 or a failure to start.
    /// </summary>
    private static int Exit(string executable, params string[] arguments) {
        try {
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            if (process is null) return 1;
            process.WaitForExit();
            return process.ExitCode;
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            return 1;
        }
    }

    private static string Read(string executable, string argument) {
        try {
            using var process = Process.Start(new ProcessStartInfo(executable) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                ArgumentList = { argument }
            });
            if (process is null) return string.Empty;
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe cannot stall waiting for a reader.
            var text = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return text;
        } catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException) {
            return string.Empty;
        }
    }
}

/// The custom URL schemes, opened by this copy's executable.
public static class LinkRegistration {
    /// <summary>
    /// Register, Registered and Uninstaller.Run all walk this list, so a scheme added here is both
    /// registered and removed.
    /// </summary>
    public static readonly string[] Schemes = ["hoop", "hoop-connect"];

    /// Per-user only (never HKLM), so it needs no elevation.
    public static bool Register() {
        // Both the executable path and %1, the URL the shell passes in, are quoted so spaces
        // survive.
        var command = $"\"{Executable()}\" \"%1\"";
        foreach (var scheme in Schemes) {
            try {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($"Software\\Classes\\{scheme}");
                // The default value is the display name; the empty URL Protocol value marks the
                // key as a URL scheme handler.
                key.SetValue(string.Empty, $"URL:Hoop {scheme}");
                key.SetValue("URL Protocol", string.Empty);
                using var open = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    $"Software\\Classes\\{scheme}\\shell\\open\\command");
                open.SetValue(string.Empty, command);
            } catch (Exception ex) when (ex is UnauthorizedAccessException
                           or System.Security.SecurityException or System.IO.IOException) {
                return false;
            }
            // Each scheme is read back before the next one is written. The first write or
            // verification failure returns false and leaves the later schemes unregistered.
            if (!Registered(scheme, command)) return false;
        }
        return true;
    }

    public static bool Registered(string scheme, string command) {
        try {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey($"Software\\Classes\\{scheme}");
            // GetValue returns null only when URL Protocol is absent, so its empty-string value
            // passes this test.
            if (key?.GetValue("URL Protocol") is null) return false;
            using var open = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                $"Software\\Classes\\{scheme}\\shell\\open\\command");
            // The stored command must match character for character, so a registration pointing at
            // another copy's path reads as unregistered.
            return open?.GetValue(string.Empty) as string == command;
        } catch (Exception ex) when (ex is UnauthorizedAccessException
                       or System.Security.SecurityException or System.IO.IOException) {
            return false;
        }
    }

    /// <summary>
    /// Built from this process' base directory, so the registered command points at whichever copy
    /// runs Register.
    /// </summary>
    public static string Executable() =>
        Path.Combine(AppContext.BaseDirectory, "Hoop.exe");
}

/// Start Menu and Desktop shortcuts to the installed copy; the Desktop one
/// only on a first install.
public static class Shortcuts {
    public static string StartMenu => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Hoop.lnk");
    public static string Desktop => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Hoop.lnk");

    public static void Create(bool firstInstall) {
        Write(StartMenu);
        if (firstInstall) Write(Desktop);
    }

    public static void Remove() {
        // Both shortcuts are tried whether or not they were created; absent files are skipped and
        // delete errors ignored.
        foreach (var link in new[] { StartMenu, Desktop }) {
            try {
                if (File.Exists(link)) File.Delete(link);
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
    }

    /// <summary>
    /// Targets the `current` executable and folder, so a shortcut keeps working across version
    /// switches. The parent folder is created first so Save has somewhere to write.
    /// </summary>
    private static void Write(string link) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            var shortcut = (IShellLinkW)new ShellLink();
            shortcut.SetPath(InstalledCopy.CurrentExecutable);
            shortcut.SetWorkingDirectory(InstalledCopy.CurrentFolder);
            shortcut.SetIconLocation(InstalledCopy.CurrentExecutable, 0);
            shortcut.SetDescription("Hoop");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(link, true);
        } catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or IOException
            or UnauthorizedAccessException) {
            // A shortcut is convenience; the install itself has already succeeded.
            Console.Error.WriteLine("install: shortcut not written: " + link + " " + ex.Message);
        }
    }

    /// <summary>
    /// COM class imported by its class ID; new creates an instance through COM, which is then cast
    /// to the shell link interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("00021401-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    private class ShellLink;

    /// <summary>
    /// Methods must appear in the COM interface's vtable order. The getters and setters not called
    /// here keep SetPath and the other used setters at their right slots, so none may be removed or
    /// reordered.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
     System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046"),
     System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW {
        void GetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr),
                      System.Runtime.InteropServices.Out] char[] file, int max, IntPtr data, int flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr),
                             System.Runtime.InteropServices.Out] char[] name, int max);
        void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr),
                                  System.Runtime.InteropServices.Out] char[] dir, int max);
        void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string dir);
        void GetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr),
                           System.Runtime.InteropServices.Out] char[] args, int max);
        void SetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);
        void GetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr),
                              System.Runtime.InteropServices.Out] char[] path, int max, out int index);
        void SetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr window, int flags);
        void SetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string file);
    }
}

/// Windows Programs and Features entry, pointing at the installed copy. Per-user
/// (HKCU), no elevation needed.
public static class Uninstaller {
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Hoop";
    private const string ConnectService = @"io.selvidex.connect.service";

    /// <summary>
    /// Every value is rewritten on each install, so DisplayVersion tracks the last successful one.
    /// The uninstall strings run the `current` executable with --uninstall, adding --quiet for
    /// silent removal.
    /// </summary>
    public static void Register(string version) {
        try {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue("DisplayName", "Hoop");
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", "SelviDex");
            key.SetValue("DisplayIcon", InstalledCopy.CurrentExecutable);
            key.SetValue("InstallLocation", InstalledCopy.ProgramsFolder);
            key.SetValue("UninstallString", $"\"{InstalledCopy.CurrentExecutable}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{InstalledCopy.CurrentExecutable}\" --uninstall --quiet");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes, e.g. 52,428,800 bytes / 1024 = 51200. Size returns 0
            // on error, so the entry is still written.
            key.SetValue("EstimatedSize", (int)(Size(InstalledCopy.CurrentFolder) / 1024),
                Microsoft.Win32.RegistryValueKind.DWord);
        } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
            or IOException) {
            Console.Error.WriteLine("install: uninstall entry not written: " + ex.Message);
        }
    }

    public static int Run(bool quiet) {
        // The service is the one machine-wide object, so its removal needs
        // administrator rights. Knowing that before confirming beats removing
        // everything and then failing with a half-uninstalled Hoop.
        if (ServiceInstalled() && !RemoveService()) {
            if (!quiet)
                Tell("没有卸载", "Hoop Connect 服务需要管理员确认才能移除。什么都没有改变，可以再试一次。");
            return 1;
        }
        // The removal steps below swallow their own errors, so uninstall carries on to the folder
        // removal.
        Shortcuts.Remove();
        foreach (var scheme in LinkRegistration.Schemes)
            DeleteTree($@"Software\Classes\{scheme}");
        DeleteTree(Key);
        // The program folder is removed by a child process after a short delay,
        // so this process can exit first.
        Quiet("schtasks.exe", "/Delete /TN \"io.selvidex.connect.autoconnect\" /F");
        // The message is shown before the removal starts, so its delay is not spent while it is open.
        if (!quiet)
            Tell("Hoop 已卸载", "你的草稿和设置保留在 " + HoopSettings.Folder + "，重新安装后会继续使用。");
        // The child waits two seconds and then removes the whole Programs\Hoop tree, including
        // `current` and every version. It is not awaited, so Run returns 0 while the deletion is
        // still pending.
        Quiet("cmd.exe", $"/c timeout /t 2 /nobreak >nul & rmdir /s /q \"{InstalledCopy.ProgramsFolder}\"");
        return 0;
    }

    /// <summary>
    /// The only test is whether the service's key exists under HKLM; the service itself is not
    /// queried.
    /// </summary>
    private static bool ServiceInstalled() {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ConnectService);
        return key is not null;
    }

    private static bool RemoveService() {
        try {
            // Runs elevated through the runas verb. With &, cmd's exit code is that of the last
            // command, sc.exe delete, so a failed stop alone does not fail removal.
            var info = new ProcessStartInfo("cmd.exe", "/c sc.exe stop " + ConnectService +
                " & sc.exe delete " + ConnectService) {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var process = Process.Start(info);
            if (process is null) return false;
            // Waits at most 60000 ms, one minute; a child still running after that counts as
            // failure.
            process.WaitForExit(60000);
            return process.HasExited && process.ExitCode == 0;
        } catch (Win32Exception) {
            return false; // UAC declined, or the service host is unreachable.
        }
    }

    /// <summary>
    /// With no value name, the whole subkey tree is deleted and a missing key is not an error. With
    /// a name, only that value is deleted from an existing key.
    /// </summary>
    private static void DeleteTree(string path, string? value = null) {
        try {
            if (value is null) Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(path, false);
            else using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path, true))
                key?.DeleteValue(value, false);
        } catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
            or IOException) {
        }
    }

    private static void Tell(string title, string message) =>
        System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);

    /// <summary>
    /// Fire and forget: the process is started and its handle released without waiting. Using the
    /// temp directory as the working directory keeps the child's current directory out of the
    /// program folder it may be removing.
    /// </summary>
    private static void Quiet(string program, string arguments) {
        try {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            });
        } catch (Exception ex) when (ex is Win32Exception or IOException) {
        }
    }

    /// <summary>
    /// Sums the byte length of every file below the folder; any IO or access error returns 0 for
    /// the whole folder.
    /// </summary>
    private static long Size(string folder) {
        try {
            var root = new DirectoryInfo(folder);
            return root.EnumerateFiles("*", SearchOption.AllDirectories).Sum(static file => file.Length);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return 0;
        }
    }
}
