using System.IO;
using System.Net.Http;
using HoopCore;

namespace Hoop;

/// <summary>
/// `Hoop --m1-relay-check &lt;folder&gt;`: one task sent the way the app sends local work, through the
/// configured Hoop to this computer as a registered device, must write its file in the folder. It
/// checks that the local host serves this Hoop, that Hoop lists it online, and the relayed round
/// trip. With `--m1-relay-stdin-auth` the sign-in (user name, password and, when asked, a code, one
/// per line) comes from stdin instead of the WebView2 profile. No credential reaches stdout.
/// </summary>
public static class M1RelayCheck
{
    /// <summary>0 only when the relayed task wrote the file, replied and finished; 2 otherwise.</summary>
    public static async Task<int> RunAsync(string directory, bool stdinAuth)
    {
        var address = new HoopLocalState().Address;
        HoopAddress? hoop = address is not null && HoopAddress.TryParse(address, out var parsed) ? parsed : null;
        if (hoop is null) { Console.WriteLine("m1-relay=not-configured"); return 2; }
        var file = Path.Combine(directory, "hoop-relay-check.txt");
        Directory.CreateDirectory(directory);
        if (File.Exists(file))
            throw new IOException("Check file already exists; refusing to overwrite it.");

        Func<Uri, IEnumerable<(string Name, string Value)>> source;
        if (stdinAuth)
        {
            using var login = new HoopLogin(hoop);
            var outcome = await login.SignInAsync(Console.ReadLine() ?? "", Console.ReadLine() ?? "", code: Console.ReadLine());
            if (outcome.Result != HoopLoginResult.Success) { Console.WriteLine("m1-relay=authentication-required"); return 2; }
            source = HoopCookieJar.Source(() => outcome.Cookies);
        }
        else
        {
            var cookies = new OwnerCookieSource(false);
            cookies.Use(hoop);
            await cookies.RefreshAsync();
            source = cookies.Source;
        }
        var api = new HoopApi(hoop, source);
        var host = new LocalHost(new LocalTerminal());
        try
        {
            if (!(await api.AuthStateAsync()).Login) { Console.WriteLine("m1-relay=authentication-required"); return 2; }
            var client = await host.EnsureAsync();
            var hello = client.Hello;
            var listed = await api.HostsAsync() is { } reply &&
                HoopHost.Devices(reply, null).Any(row => row.Id == hello.HostId && row.Online);
            Console.WriteLine($"m1-relay host={TerminalWebControl.ConnectedTo(hello, hoop)} listed={listed}");
            if (!TerminalWebControl.ConnectedTo(hello, hoop) || !listed) return 2;

            // As SendLocalAsync: the host turns the folder into its opaque workspace, and Hoop
            // routes the prompt to this computer's host id.
            var workspace = await client.WorkspaceAsync(directory);
            var conversation = await api.CreateConversationAsync(activate: false);
            var prompt = "Create a UTF-8 text file named hoop-relay-check.txt in the " +
                "current directory containing exactly HOOP-RELAY-OK, then report done. " +
                "Do not modify any other files.";
            var id = Guid.NewGuid().ToString("n");
            var gate = new object();
            var run = TerminalRunFold.OwnerSent(TerminalRun.Empty, id, prompt, TerminalRunPhase.Starting);
            var (_, state) = await api.StartCodeAsync(conversation.Id, prompt, workspace,
                hello.HostId, "full", id, "hoop");
            run = TerminalRunFold.PromptReceived(run, id, state);
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(120));
            // Frames arrive off this thread, so the run is folded and read under one lock.
            var streaming = api.CodeStreamAsync(conversation.Id,
                frame => { lock (gate) run = TerminalRunFold.Remote(run, frame); }, null, stop.Token);
            while (!stop.IsCancellationRequested && !streaming.IsCompleted)
            {
                await Task.Delay(500);
                lock (gate)
                    if (run.Phase is TerminalRunPhase.Done or TerminalRunPhase.Failed or TerminalRunPhase.Stopped) break;
            }
            stop.Cancel();
            try { await streaming; } catch (Exception error) when (error is OperationCanceledException or HoopConnectionException) { }
            TerminalRun final;
            lock (gate) final = run;
            var wrote = File.Exists(file) && (await File.ReadAllTextAsync(file)).Trim() == "HOOP-RELAY-OK";
            var replied = final.Entries.Any(entry => entry.Kind == TerminalRunEntryKind.Hoop && entry.Text.Length > 0);
            var success = wrote && replied && final.Phase == TerminalRunPhase.Done;
            Console.WriteLine($"m1-relay file={wrote} reply={replied} phase={final.Phase}");
            if (success) await api.StopCodeAsync(conversation.Id);
            return success ? 0 : 2;
        }
        catch (Exception error) when (error is HoopConnectionException or TerminalHostException or HttpRequestException)
        {
            Console.WriteLine("m1-relay=" + (error is TerminalHostException local
                ? local.Code : HoopConnectionException.Classify(error).Kind.ToString()));
            return 2;
        }
        finally
        {
            host.Drop();
            api.Dispose();
        }
    }
}
