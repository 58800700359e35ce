// STAND-IN for the Windows Task Scheduler: the current user's logon task that runs
// "hoop-connect --hoop-control auto-connect". Registering it is keeping the definition from
// AutoStart.TaskDefinitionXml in <data folder>/windows/<task name>.xml (UTF-16, as the XML
// declares); the user's last choice is kept beside it as the persisted preference.
using System.Text;
using HoopConnect.Core;

namespace HoopConnect;

public sealed class TaskSchedulerAgent(string folder) : IAutoStartAgent
{
    private string Task => Path.Combine(folder, "windows", AutoStart.TaskName + ".xml");
    private string Preference => Path.Combine(folder, "windows", "auto-start-preference");

    public bool Supported => true;
    public bool Enabled => File.Exists(Task);

    public bool Set(bool on)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Task)!);
        if (on) File.WriteAllText(Task, AutoStart.TaskDefinitionXml(Environment.ProcessPath ?? "hoop-connect", Environment.UserName), Encoding.Unicode);
        else File.Delete(Task);
        File.WriteAllText(Preference, on ? "on" : "off");
        return true;
    }

    public void EnableByDefault()
    {
        if (!File.Exists(Preference)) Set(true);
    }
}
