using System.Text;
using System.Text.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using HoopCore;
using System.IO;

namespace Hoop;

public static class Program
{
    /// <summary>
    /// CheckConnectionAsync writes this field from inside the dispatcher, and ConnectionCheckExit
    /// reads it after Run returns; the starting value 2 is returned if the check never assigns it.
    /// </summary>
    private static int connectionExit = 2;

    [STAThread]
    public static int Main(string[] arguments)
    {
        // If setting UTF-8 output throws IOException, the error is ignored so that the flags and
        // the UI still run with the default encoding.
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (IOException)
        {
        }
        // The first matching flag wins, so "--version --install" prints the version and never
        // installs.
        if (Has(arguments, "--startup-flow-check"))
        {
            var checkApp = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // exit stays 1 unless RunAsync completes, and the finally block always calls Shutdown,
            // so checkApp.Run returns either way.
            var exit = 1; _ = checkApp.Dispatcher.InvokeAsync(async () => { try { await StartupFlowCheck.RunAsync(); exit = 0; } catch (Exception error) { Console.Error.WriteLine("startup-flow failed: " + error.Message); } finally { checkApp.Shutdown(); } });
            checkApp.Run(); return exit;
        }

        if (Has(arguments, "--client-device-status"))
        {
            Console.WriteLine(JsonSerializer.Serialize(SharedClientDevice.Read(LocalHost.Home)));
            return 0;
        }

        if (Has(arguments, "--self-check"))
        {
            return SelfCheck();
        }

        // Only SelfCheckException is caught here; any other exception leaves Main.
        if (Has(arguments, "--installed-update-check"))
        {
            try
            {
                InstalledCopy.RunInstalledUpdateCheck();
                Console.WriteLine("Hoop installed-update check passed");
                return 0;
            }
            catch (SelfCheckException error)
            {
                Console.Error.WriteLine($"Hoop installed-update check failed: {error.Message}");
                return 1;
            }
        }

        if (Has(arguments, "--version"))
        {
            Console.WriteLine(Version());
            return 0;
        }

        if (Has(arguments, "--register-links"))
        {
            return RegisterLinks();
        }

        // After returns null when the flag is the last argument, so this branch is skipped and
        // later flags or the UI handle the launch.
        if (After(arguments, "--remember-hoop") is { } rememberedHoop)
        {
            return RememberHoop(rememberedHoop);
        }

        // Both the "--install" and "/install" spellings are accepted, and the full argument list
        // is passed on to the installer.
        if (Has(arguments, "--install") || Has(arguments, "/install"))
        {
            return Installer.Run(Version(), arguments);
        }

        if (Has(arguments, "--uninstall"))
        {
            return Uninstaller.Run(Has(arguments, "--quiet"));
        }

        // The argument after the flag is the render target, and RenderPreview reads the page name
        // from the argument after that.
        if (After(arguments, "--render-preview") is { } renderTarget)
        {
            return RenderPreview(arguments, renderTarget);
        }

        if (After(arguments, "--shared-page-probe") is { } probeTarget)
        {
            return SharedPageProbe.Run(probeTarget);
        }

        if (After(arguments, "--terminal-work-check") is { } checkFolder)
        {
            return TerminalWorkCheckExit(checkFolder);
        }

        if (Has(arguments, "--connection-check"))
        {
            return ConnectionCheckExit();
        }

        if (Has(arguments, "--workspace-check"))
        {
            return ConnectionCheckExit(workspace: true);
        }

        // The relay check's directory is the next argument, and "--m1-relay-stdin-auth" anywhere
        // in the list turns stdin authentication on.
        if (After(arguments, "--m1-relay-check") is { } m1Directory)
        {
            return M1RelayCheckExit(m1Directory, Has(arguments, "--m1-relay-stdin-auth"));
        }

        // When an installed copy is found and takes over the arguments, this process exits with 0
        // and opens no window.
        var installedTarget = InstalledCopy.Replacement();
        if (installedTarget is not null && InstalledCopy.HandOver(installedTarget, arguments))
        {
            return 0;
        }

        // Background launches skip applying a pending update; when an update is applied, this
        // process exits with 0 instead of starting the UI.
        if (!Has(arguments, "--background") && Updater.ApplyPending(Version()))
        {
            return 0;
        }

        var app = new App();
        var window = new MainWindow();
        app.MainWindow = window;
        app.SessionEnding += (_, _) => window.AllowExit();
        // Only the first argument starting with either scheme, compared case-insensitively, is
        // imported, and it is imported before the window is shown or hidden.
        if (arguments.FirstOrDefault(value => value.StartsWith("hoop://", StringComparison.OrdinalIgnoreCase) ||
                                             value.StartsWith("hoop-connect://", StringComparison.OrdinalIgnoreCase)) is { } link)
        {
            try
            {
                window.ImportNetworkLink(new Uri(link));
            }
            catch (Exception error) when (error is HoopImportException or UriFormatException)
            {
                // A malformed URI or a failed import ends the process with 1 before the message
                // loop ever starts.
                Console.Error.WriteLine("链接格式不受支持。请使用 HTTPS 配置地址、HY2 链接或 JSON 文件。");
                return 1;
            }
        }

        // In the background the app keeps running in the tray with no window until shut down
        // explicitly (the tray's exit); otherwise closing the main window ends it.
        if (Has(arguments, "--background"))
        {
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // StartInBackground waits for the Startup event so that it runs after app.Run has
            // begun.
            app.Startup += (_, _) => window.StartInBackground();
        }
        else
        {
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }

        return app.Run();
    }

    /// <summary>
    /// Only self-check, IO and access failures turn into exit code 1; other exceptions propagate.
    /// </summary>
    private static int SelfCheck()
    {
        try
        {
            WindowsSelfCheck.Run();
            Console.WriteLine("Hoop self-check passed");
            return 0;
        }
        catch (Exception error) when (error is SelfCheckException or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Hoop self-check failed: " + error.Message);
            return 1;
        }
    }

    private static int RegisterLinks()
    {
        if (!LinkRegistration.Register())
        {
            Console.Error.WriteLine("Hoop network import links not registered");
            return 1;
        }

        Console.WriteLine("Hoop network import links registered");
        return 0;
    }

    private static int RememberHoop(string address)
    {
        try
        {
            var state = new HoopLocalState();
            // An address that is already stored is never overwritten, yet the success message
            // below is still printed.
            if (state.Address is null)
            {
                state.Connect(HoopAddress.Parse(address));
            }
            Console.WriteLine("Hoop address preserved; authentication stays on the owner's Hoop");
            return 0;
        }
        catch (Exception error) when (error is HoopConnectionException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.Error.WriteLine("Could not save Hoop address");
            return 1;
        }
    }

    private static int RenderPreview(IReadOnlyList<string> arguments, string target)
    {
        // Creating the App sets Application.Current for the renderer without starting a message
        // loop.
        _ = new App();
        try
        {
            // For ["--render-preview", "out.png", "settings"] the target is "out.png" and the page
            // is "settings"; with no third argument the page is "home".
            PreviewRenderer.Render(target, Second(arguments, "--render-preview") ?? "home");
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            Console.Error.WriteLine("Hoop preview failed: " + error.Message);
            return 1;
        }
    }

    private static int TerminalWorkCheckExit(string folder)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // result stays 2 when the check throws one of the caught exception types.
        var result = 2;
        _ = app.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                result = await TerminalWorkCheck.RunAsync(folder);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or TerminalHostException or OperationCanceledException)
            {
                Console.Error.WriteLine("work-check failed: " + error.Message);
            }
            finally
            {
                app.Shutdown();
            }
        });
        app.Run();
        return result;
    }

    private static int ConnectionCheckExit(bool workspace = false)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // CheckConnectionAsync shuts the app down itself and leaves its code in connectionExit.
        _ = app.Dispatcher.InvokeAsync(() => CheckConnectionAsync(app, workspace));
        app.Run();
        return connectionExit;
    }

    private static int M1RelayCheckExit(string directory, bool stdinAuth)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var exit = 2;
        _ = app.Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // The directory is made absolute before the check runs.
                exit = await M1RelayCheck.RunAsync(Path.GetFullPath(directory), stdinAuth);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only the exception's type name is printed, not its message.
                Console.Error.WriteLine("m1-relay-check failed: " + error.GetType().Name);
            }
            finally
            {
                app.Shutdown();
            }
        });
        app.Run();
        return exit;
    }

    private static async Task CheckConnectionAsync(App app, bool workspace)
    {
        try
        {
            connectionExit = workspace
                ? await WorkspaceCheck.RunAsync()
                : await ConnectionCheck.RunAsync();
        }
        catch (Exception error) when (error is HoopConnectionException or IOException or InvalidOperationException)
        {
            // The classified failure is printed to standard output as a key=value line, and the
            // exit code is 2.
            Console.WriteLine($"connection={HoopConnectionException.Classify(error).Description}");
            connectionExit = 2;
        }
        app.Shutdown();
    }

    /// <summary>
    /// Build metadata after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2"; if there is no
    /// informational version, the assembly version is used, then "0.0.0".
    /// </summary>
    public static string Version() =>
        (Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0")
        .Split('+')[0];

    /// <summary>
    /// The whole argument must match the flag exactly and case-sensitively; its position does not
    /// matter.
    /// </summary>
    private static bool Has(IReadOnlyList<string> arguments, string name) =>
        arguments.Any(argument => string.Equals(argument, name, StringComparison.Ordinal));

    private static string? After(IReadOnlyList<string> arguments, string name)
    {
        // The loop stops one short of the end so that index + 1 is always valid, and the value
        // after the first occurrence of the flag is returned.
        for (var index = 0; index < arguments.Count - 1; index++)
        {
            if (arguments[index] == name) return arguments[index + 1];
        }
        return null;
    }

    private static string? Second(IReadOnlyList<string> arguments, string name)
    {
        // This returns the value two places after the first occurrence of the flag, or null when
        // fewer than two arguments follow it.
        for (var index = 0; index < arguments.Count - 2; index++)
        {
            if (arguments[index] == name) return arguments[index + 2];
        }
        return null;
    }
}
