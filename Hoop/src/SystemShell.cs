using System.Diagnostics;
using System.IO;

namespace Hoop;

/// <summary>Hands files and folders back to the Windows shell instead of embedding another viewer.</summary>
public static class SystemShell
{
    /// <summary>Open a file with its registered application or a folder in Explorer.</summary>
    public static void Open(string target)
    {
        // An empty target is ignored rather than passed to the shell.
        if (target.Length == 0) return;
        // Shell failures such as no registered application are swallowed; the caller gets no
        // error.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
    }

    /// <summary>Select a file in its Explorer window.</summary>
    public static void Reveal(string path)
    {
        // "/select," and the path go as separate arguments so the path is quoted on its own and
        // Explorer highlights that file.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                ArgumentList = { "/select,", path }
            });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
    }

    /// <summary>Open a Windows Settings page such as <c>network-wifi</c>.</summary>
    public static void Settings(string page) => Open("ms-settings:" + page);
}
