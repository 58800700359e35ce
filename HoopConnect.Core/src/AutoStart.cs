/*
 * Builds and checks the per-user Windows scheduled task that runs the app's auto-connect command.
 * Installed decides whether a given executable lives under the per-user install folder from
 * InstalledRoot. TaskDefinitionXml renders the Task Scheduler XML for an executable and user,
 * passing every inserted value through Escape.
 */
using System.Text;

namespace HoopConnect.Core;

/// One current-user logon task, never a machine service. It runs auto-connect
/// at logon, then repeats it every two minutes.
public static class AutoStart
{
    public const string TaskName = "io.selvidex.connect.autoconnect";

    /// <summary>
    /// Joins the local app data folder with Programs\Hoop, and Installed compares executable paths
    /// against that folder.
    /// </summary>
    public static string InstalledRoot(string localAppData) =>
        Path.Combine(localAppData, "Programs", "Hoop");

    public static bool Installed(string? executable, string localAppData)
    {
        // A null or empty input gives false instead of throwing.
        if (string.IsNullOrEmpty(executable) || string.IsNullOrEmpty(localAppData))
            return false;
        string running;
        string installed;
        try
        {
            running = Path.GetFullPath(executable);
            installed = Path.GetFullPath(InstalledRoot(localAppData));
        }
        catch (ArgumentException)
        {
            return false;
        }
        // The trailing separator makes only paths inside the folder match. With installed
        // C:\U\Programs\Hoop the prefix is C:\U\Programs\Hoop\, so C:\U\Programs\Hoop2\x.exe
        // fails.
        var prefix = installed.EndsWith(Path.DirectorySeparatorChar)
            ? installed
            : installed + Path.DirectorySeparatorChar;
        // Uses a case-insensitive comparison, since Windows paths are normally case-insensitive.
        return running.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    public static string TaskDefinitionXml(string executable, string userId)
    {
        // Both inputs are required, and null or empty throws before any XML is built.
        ArgumentException.ThrowIfNullOrEmpty(executable);
        ArgumentException.ThrowIfNullOrEmpty(userId);
        var xml = new StringBuilder();
        xml.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
        xml.Append("<Task version=\"1.4\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
        xml.Append("<RegistrationInfo><URI>\\").Append(Escape(TaskName)).Append("</URI></RegistrationInfo>");
        // Starts 20 seconds after this user logs on and then repeats every 2 minutes with no stop.
        xml.Append("<Triggers><LogonTrigger><Enabled>true</Enabled><UserId>").Append(Escape(userId)).Append("</UserId><Delay>PT20S</Delay>")
            .Append("<Repetition><Interval>PT2M</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>")
            .Append("</LogonTrigger></Triggers>");
        // Runs as the same user with an interactive token at least privilege, so it never
        // elevates.
        xml.Append("<Principals><Principal id=\"owner\"><UserId>").Append(Escape(userId)).Append("</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>");
        // IgnoreNew skips a repetition while the previous run is still going. The limit set
        // further down ends a run after 10 minutes.
        xml.Append("<Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
        xml.Append("<DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
        xml.Append("<StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
        xml.Append("<AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>false</StartWhenAvailable>");
        xml.Append("<RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
        xml.Append("<Enabled>true</Enabled><Hidden>true</Hidden><WakeToRun>false</WakeToRun>");
        xml.Append("<ExecutionTimeLimit>PT10M</ExecutionTimeLimit><Priority>7</Priority></Settings>");
        // conhost --headless starts the executable without a visible console. The escaped quotes
        // keep a path with spaces as one argument.
        xml.Append("<Actions Context=\"owner\"><Exec><Command>conhost.exe</Command><Arguments>--headless &quot;")
            .Append(Escape(executable)).Append("&quot; --hoop-control auto-connect</Arguments></Exec></Actions>");
        xml.Append("</Task>");
        return xml.ToString();
    }

    /// <summary>
    /// Replaces &amp; first, so the entities added by the later replacements are not escaped twice.
    /// For example, "a&lt;b" becomes "a&amp;lt;b".
    /// </summary>
    private static string Escape(string value) => value
        .Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal)
        .Replace("\"", "&quot;", StringComparison.Ordinal);
}
