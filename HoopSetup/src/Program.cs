using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace HoopSetup;

/// <summary>
/// The Windows installer for Hoop: one small program that carries Hoop inside itself,
/// unpacks it to a temporary folder and lets it install itself.
///
/// It never reaches the internet: everything it installs shipped inside it.
/// </summary>
static class Program
{
    static bool quiet;

    static int Main(string[] args)
    {
        quiet = args.Contains("--quiet");

        // The resource is named "payload.zip" and must be embedded at build time, or the installer
        // stops here before touching the disk.
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");

        if (payload == null)
            return Fail("Hoop 安装程序不完整：没有随附程序文件，未安装任何内容。请重新从你的 Hoop 下载。");

        // A fresh GUID per run keeps concurrent or earlier runs from sharing or overwriting one
        // folder.
        var folder = Path.Combine(Path.GetTempPath(), "hoop-setup-" + Guid.NewGuid().ToString("N"));

        try
        {
            Directory.CreateDirectory(folder);

            using (var bundle = new ZipArchive(payload, ZipArchiveMode.Read))
                foreach (var item in bundle.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(folder, item.FullName));

                    // Entries whose full path leaves the temporary folder, such as "../x" or an
                    // absolute path, stop the whole install. The separator is appended so a
                    // sibling like "hoop-setup-abc2" cannot pass as "hoop-setup-abc".
                    if (!target.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                        return Fail("Hoop 安装程序：程序文件中有不安全的路径，未安装任何内容。");

                    // An entry with an empty Name is a directory entry, so it only gets a folder.
                    if (item.Name.Length == 0)
                        Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        item.ExtractToFile(target, overwrite: true);
                    }
                }

            var executable = Path.Combine(folder, "Hoop.exe");

            if (!File.Exists(executable))
                return Fail("Hoop 安装程序不完整：找不到 Hoop.exe，未安装任何内容。");

            var origin = DownloadedFrom();

            // Passing the origin happens before the install and its outcome is ignored; Run
            // swallows start failures and waits at most 30 seconds.
            if (origin != null)
                Run(executable, "--remember-hoop", origin);

            var install = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            install.ArgumentList.Add("/install");

            // Every argument, including "--quiet", is forwarded to Hoop.exe after "/install".
            foreach (var extra in args)
                install.ArgumentList.Add(extra);

            using var setup = Process.Start(install);

            if (setup == null)
                return Fail("Hoop 安装程序无法启动安装，未安装任何内容。");

            setup.WaitForExit();

            // A nonzero exit code from Hoop.exe becomes this program's exit code too.
            return setup.ExitCode == 0
                ? 0
                : Fail("安装没有完成，已安装的版本没有改变。(" + setup.ExitCode + ")", setup.ExitCode);
        }
        catch (Exception failure) when
            (failure is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Fail("Hoop 安装程序：" + failure.Message + " 未安装任何内容。");
        }
        finally
        {
            // Runs on every exit from the try, including the early Fail returns, so unpacked files
            // do not outlive the installer. A file still in use stays behind in the temporary
            // folder and the exit code is kept.
            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, recursive: true);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Writes to standard error always; the message box appears only without "--quiet".
    /// </summary>
    static int Fail(string message, int code = 1)
    {
        Console.Error.WriteLine(message);

        if (!quiet)
            MessageBoxW(IntPtr.Zero, message, "Hoop 安装", 0x00000010); // MB_OK | MB_ICONERROR

        return code;
    }

    /// <summary>
    /// The website this installer file came from, read from the Mark of the Web Windows
    /// recorded when it was downloaded. Only secure addresses on the trusted domain count;
    /// anything that cannot be checked gives no address.
    /// </summary>
    static string? DownloadedFrom()
    {
        try
        {
            // The Mark of the Web lives in the alternate data stream "Zone.Identifier" next to the
            // executable.
            foreach (var line in File.ReadLines(Environment.ProcessPath + ":Zone.Identifier"))
                if (line.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)
                    && Uri.TryCreate(line["HostUrl=".Length..].Trim(), UriKind.Absolute, out var uri)
                    && uri.Scheme == Uri.UriSchemeHttps
                    && uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase))
                    return uri.GetLeftPart(UriPartial.Authority);
        }
        catch (Exception failure) when
            (failure is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            // No Mark of the Web: there is no address to remember.
        }

        return null;
    }

    static void Run(string executable, params string[] arguments)
    {
        try
        {
            var run = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            foreach (var argument in arguments)
                run.ArgumentList.Add(argument);

            using var started = Process.Start(run);

            started?.WaitForExit(30000);
        }
        catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or IOException)
        {
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr window, string text, string caption, uint type);
}
