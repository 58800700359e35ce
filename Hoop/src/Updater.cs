/*
 * Downloads, verifies and launches the Windows setup program for a newer release, and records a
 * finished download as a JSON receipt in a cache folder. CheckAsync fetches a release manifest,
 * preferring the public endpoint and falling back to the HoopApi. It downloads the setup file for
 * the current architecture into a per-version subfolder, checks it again, then replaces the
 * receipt. Ready and ApplyPending read that receipt back and act only when its version is newer
 * than the running one and its file still verifies. A semaphore serializes checks, and a shared
 * last-check time throttles them.
 */
using HoopCore;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Text.Json;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace Hoop;
public static class Updater
{
    public static string Folder { get => HoopPaths.Cache("updates"); }
    static string Marker { get => Path.Combine(Folder, "ready.json"); }
    /// <summary>
    /// A check within one minute of the previous one only re-reads the receipt.
    /// </summary>
    static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This is set before any network work, so a failed check also counts toward the throttle.
    /// </summary>
    static DateTimeOffset lastCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// One permit, so two checks never download into the same folder or race on the marker at once.
    /// </summary>
    static readonly SemaphoreSlim CheckGate = new(1, 1);
    const string ManifestPath = "/downloads/hoop-windows/windows-manifest.json";
    const string SetupPath = "/downloads/hoop-windows/Hoop-Setup.exe";
    const string PublicManifestUrl = "https://downloads.example/releases/hoop-windows/latest/windows-manifest.json";
    const string PublicSetupUrl = "https://downloads.example/releases/hoop-windows/latest/Hoop-Setup.exe";
    /// <summary>
    /// Any OS architecture other than Arm64, x86 included, maps to win32-x64.
    /// </summary>
    public static string Target => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win32-arm64" : "win32-x64";
    public static string? Ready(string running)
    {
        var receipt = Read();
        // Returns null unless the receipt is newer than the running version and its file still
        // matches the recorded size and hash.
        return receipt is not null && HoopRelease.Compare(receipt.Version, running) > 0 && Verified(receipt) ? receipt.Version : null;
    }
    public static async Task<string?> CheckAsync(HoopApi api, string running, CancellationToken cancellation = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a permit it did not
        // take.
        await CheckGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
        if (DateTimeOffset.UtcNow - lastCheck < Interval) return Ready(running);
        lastCheck = DateTimeOffset.UtcNow;
        var publicRelease = await PublicReleaseAsync(cancellation).ConfigureAwait(false);
        // A null from the public endpoint falls back to the API manifest; failures there are
        // caught below.
        HoopRelease release = publicRelease ?? HoopRelease.Parse(await api.DataAsync(ManifestPath, "GET", null, cancellation).ConfigureAwait(false), "hoop-windows");
        // With nothing newer for this target, the receipt and version folders are cleared.
        if (!release.IsNewerThan(running) || release.For(Target) is not { } artifact) { Clear(); return null; }
        // The version becomes a folder name, so unsafe strings stop here without touching the
        // cache.
        if (!HoopUpdateReceipt.SafeVersion(release.Version)) return null;
        string folder = Path.Combine(Folder, release.Version), setup = Path.Combine(folder, "Hoop-Setup.exe");
        var pending = new HoopUpdateReceipt(release.Version, setup, artifact.Bytes, artifact.Sha256);
        // A matching file from an earlier run is reused without downloading again.
        if (!Verified(pending)) {
            Directory.CreateDirectory(folder);
            if (publicRelease is not null)
            {
                await DownloadPublicAsync(PublicSetupUrl, setup, cancellation).ConfigureAwait(false);
            }
            else
            {
                await api.DownloadAsync(SetupPath, setup, cancellation).ConfigureAwait(false);
            }
            // A download that fails verification removes its whole version folder.
            if (!Verified(pending)) { TryDelete(folder); return null; }
        }
        // Writing a temp file and then moving it over the marker means readers see either the old
        // receipt or the complete new one.
        string staging = Marker + ".tmp";
        try { File.WriteAllText(staging, pending.ToJson()); File.Move(staging, Marker, true); }
        finally { if (File.Exists(staging)) File.Delete(staging); }
        return release.Version;
        }
        catch (Exception e) when (e is HoopConnectionException or FormatException or IOException or UnauthorizedAccessException or HttpRequestException) { return null; }
        catch (OperationCanceledException) { return Ready(running); }
        finally { CheckGate.Release(); }
    }
    static async Task<HoopRelease?> PublicReleaseAsync(CancellationToken cancellation)
    {
        try
        {
            // Caller cancellation surfaces as TaskCanceledException, so it also yields null here.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Hoop-for-Windows-Updater/1");
            return HoopRelease.Parse(await client.GetByteArrayAsync(PublicManifestUrl, cancellation)
                .ConfigureAwait(false), "hoop-windows");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException or JsonException)
        {
            return null;
        }
    }
    static async Task DownloadPublicAsync(string url, string destination, CancellationToken cancellation)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Hoop-for-Windows-Updater/1");
        using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // File.Create truncates any partial file left by an earlier attempt.
        await using var target = File.Create(destination);
        await source.CopyToAsync(target, cancellation).ConfigureAwait(false);
    }
    /// <summary>
    /// Ready validates the receipt, and the second Read then supplies its file path.
    /// </summary>
    public static bool ApplyPending(string running) => Ready(running) is { } && Read() is { } receipt && Start(receipt.File);
    public static bool ApplyNow(string running) => ApplyPending(running);
    static bool Start(string setup)
    {
        try
        {
            // The installer runs directly with --quiet, in its own folder or "." when the path has
            // no directory.
            using var process = Process.Start(new ProcessStartInfo(setup) { UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(setup) ?? ".", ArgumentList = { "--quiet" } });
            return process is not null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException) { return false; }
    }
    static HoopUpdateReceipt? Read()
    {
        try
        {
            // Markers over 64 KiB are ignored rather than parsed.
            return File.Exists(Marker) && new FileInfo(Marker).Length <= 65536
                ? HoopUpdateReceipt.Read(File.ReadAllText(Marker), Folder) : null;
        }
        catch (Exception e) when (e is JsonException or IOException) { return null; }
        catch (Exception e) when (e is UnauthorizedAccessException) { return null; }
    }
    static bool Verified(HoopUpdateReceipt pending)
    {
        // A receipt passes only if it is valid for the cache folder and its file matches the
        // recorded size and SHA-256 as this target's setup artifact.
        return pending.ValidIn(Folder) && HoopRelease.Matches(pending.File,
            new(Target, "Hoop-Setup.exe", pending.Bytes, pending.Sha256));
    }
    static void Clear()
    {
        try { if (File.Exists(Marker)) File.Delete(Marker);
            // Only subfolders whose names pass SafeVersion are deleted, so unrelated folders
            // survive.
            if (Directory.Exists(Folder)) foreach (string d in Directory.GetDirectories(Folder))
                if (HoopUpdateReceipt.SafeVersion(Path.GetFileName(d))) TryDelete(d); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    static void TryDelete(string folder)
    {
        // Deletion failures are swallowed; a leftover folder is cleared or reused later.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
