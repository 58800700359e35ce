using HoopConnect.Core;

namespace HoopConnect;

/// <summary>
/// hoop-connect.exe --hoop-control &lt;command&gt;: one JSON request on standard input, one JSON line
/// on standard output, exit code 0 for ok and 1 otherwise.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        return Run(args, input, output, DataFolder);
    }

    /// <summary>
    /// HOOP_CONNECT_DATA chooses the state folder; otherwise it is Local AppData\Hoop\Connect,
    /// beside the data Hoop itself keeps in Local AppData\Hoop.
    /// </summary>
    public static string DataFolder =>
        Environment.GetEnvironmentVariable("HOOP_CONNECT_DATA") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hoop", "Connect");

    public static int Run(string[] args, Stream input, Stream output, string dataFolder)
    {
        // One byte past the limit is read so ParseRequest can reject an oversized request.
        var request = new byte[ControlProtocol.MaxRequestBytes + 1];
        var length = input.ReadAtLeast(request, request.Length, throwOnEndOfStream: false);

        var policy = new ConnectPolicy();
        var installer = new ServiceInstaller(dataFolder);
        var runtime = new ConnectRuntime(dataFolder, new WindowsHost(dataFolder, policy), () => installer.Installed, policy);
        var service = new ControlService(new ProfileStore(dataFolder), runtime, new TaskSchedulerAgent(dataFolder), installer);
        // Anything but "--hoop-control <command>" is an unknown command to the service.
        var response = service.Invoke(args is ["--hoop-control", var command] ? command : string.Empty, request[..length]);

        byte[] line;
        try { line = ControlProtocol.Line(response); }
        catch (Exception)
        {
            line = System.Text.Encoding.UTF8.GetBytes(ControlProtocol.EncodingFailure + "\n");
            response = new ControlResponse { Ok = false };
        }
        output.Write(line);
        output.Flush();
        return ControlProtocol.ExitCode(response);
    }
}
