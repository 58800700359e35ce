/*
 * Checks that the signed-in owner's web workspace answers as the Windows shell expects and prints
 * one "name=result" line per probe. It loads the saved address, refreshes the owner cookies and
 * confirms login. It then reads the workspace lists, runs one mail query and reads the service
 * endpoints. Any required probe that fails makes the exit code 2; all passing gives 0.
 */
using HoopCore;
namespace Hoop;

/// <summary>
/// Verifies the owner web workspace, files, and service contracts used by the Windows shell.
/// </summary>
public static class WorkspaceCheck
{
    public static async Task<int> RunAsync()
    {
        string? value = new HoopLocalState().Address;
        // A missing or unparsable saved address returns 2 before any request; null is parsed as an
        // empty string.
        if (!HoopAddress.TryParse(value ?? "", out HoopAddress? address) || address is null) return 2;
        OwnerCookieSource cookies = new(preview: false);
        cookies.Use(address);
        // The cookies are refreshed before HoopApi is built from cookies.Source, so every later
        // request carries the current session.
        await cookies.RefreshAsync();
        HoopApi client = new(address, cookies.Source);
        try
        {
            if (!(await client.AuthStateAsync()).Login)
            {
                Console.WriteLine("workspace=authentication-required");
                return 2;
            }
            HoopWorkspaceApi api = new(client, "/api/mind");
            bool failed = false;
            // Each tuple is the printed name, a path under /api/mind and the key whose value must
            // be a JSON array; for example "tasks" reads /api/mind/tasks, needs data["records"]
            // and prints "tasks=ok count=N".
            foreach ((string name, string path, string key) in new[] {
                    ("files", "/files/list?dir=", "entries"), ("trash", "/files/trash", "items"),
                    ("memory", "/memory", "memories"), ("calendar", "/calendar", "events"),
                    ("routines", "/routines", "routines"), ("tasks", "/tasks", "records"),
                    ("contacts", "/contacts", "contacts"), ("journal", "/journal?n=1", "entries"),
                    ("music", "/music?dir=Music", "tracks"), ("mail-accounts", "/mail/accounts", "accounts")
                })
            {
                try
                {
                    System.Text.Json.Nodes.JsonObject data = await api.ReadAsync(path);
                    // A missing key or a non-array value counts as incompatible: it marks failure
                    // and skips the count.
                    if (data[key] is not System.Text.Json.Nodes.JsonArray)
                    {
                        failed = true;
                        Console.WriteLine(name + "=incompatible");
                        continue;
                    }
                    Console.WriteLine(name + "=ok count=" + HoopWorkspaceApi.Rows(data, key).Count);
                }
                catch (HoopConnectionException error)
                {
                    // The probe failure is recorded and the loop goes on, so every endpoint still
                    // gets its own line.
                    failed = true;
                    Console.WriteLine(name + "=" + error.Kind);
                }
            }
            try
            {
                System.Text.Json.Nodes.JsonObject accounts = await api.ReadAsync("/mail/accounts");
                // The "member" mail account is used when the accounts response flags it; otherwise
                // the probe uses "default".
                string accountId = HoopWorkspaceApi.Flag(accounts, "member") ? "member" : "default";
                HoopMailApi mail = new(api, accountId);
                System.Text.Json.Nodes.JsonObject session = await mail.SessionAsync();
                string jmapAccount = HoopWorkspaceApi.Text(session, "accountId");
                // A session without an accountId is reported through the catch below as a
                // mail-jmap failure.
                if (jmapAccount.Length == 0) throw HoopConnectionException.Incompatible(0);
                System.Text.Json.Nodes.JsonObject query = await mail.CallAsync("Email/query",
                    new System.Text.Json.Nodes.JsonObject { ["accountId"] = jmapAccount, ["limit"] = 1 });
                Console.WriteLine("mail-jmap=ok count=" + HoopWorkspaceApi.Rows(query, "ids").Count);
            }
            catch (HoopConnectionException error)
            {
                failed = true;
                Console.WriteLine("mail-jmap=" + error.Kind);
            }
            // An empty base makes each path absolute, which covers /budget and /profile outside
            // /api.
            HoopWorkspaceApi services = new(client, "");
            // Only whether each read succeeds matters here; the response bodies are discarded.
            foreach ((string name, string path) in new[] {
                    ("phone-status", "/api/phone/status"), ("phone-inbox", "/api/phone/inbox?n=1"),
                    ("wallet", "/api/spend/wallet"), ("usage", "/api/mind/usage?days=30"),
                    ("budget", "/budget"), ("browser-status", "/api/browser/status"),
                    ("browser-downloads", "/api/browser/downloads"), ("owner-profile", "/profile"),
                    ("owner-permissions", "/permissions"), ("shared-settings", "/api/mind/config"),
                    ("library", "/api/mind/library")
                })
            {
                try
                {
                    await services.ReadAsync(path);
                    Console.WriteLine(name + "=ok");
                }
                catch (HoopConnectionException error)
                {
                    failed = true;
                    Console.WriteLine(name + "=" + error.Kind);
                }
            }
            foreach ((string name, string path) in new[] {
                    ("preview-service", "/api/preview/v1/health"), ("trade-accounts", "/api/trade/accounts")
                })
            {
                try
                {
                    await services.ReadAsync(path);
                    Console.WriteLine(name + "=ok");
                }
                catch (HoopConnectionException error)
                {
                    // These two report kind and status but never set failed, so they cannot change
                    // the exit code.
                    Console.WriteLine(name + "=unavailable kind=" + error.Kind + " status=" + error.Status);
                }
            }
            return failed ? 2 : 0;
        }
        finally
        {
            // The client is disposed even when an exception other than HoopConnectionException
            // escapes.
            client.Dispose();
        }
    }
}
