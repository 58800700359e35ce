// STAND-IN for the Windows service control manager: installing the Hoop Connect helper service
// (on Windows, after the administrator's approval) is writing <data folder>/windows/service-installed.
// Until then the runtime reports the "setup" phase, and the first connect installs it.
using HoopConnect.Core;

namespace HoopConnect;

public sealed class ServiceInstaller(string folder) : IServiceInstaller
{
    private string Marker => Path.Combine(folder, "windows", "service-installed");

    public bool Installed => File.Exists(Marker);

    public bool Install()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Marker)!);
        File.WriteAllText(Marker, string.Empty);
        return true;
    }
}
