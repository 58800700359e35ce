using System.Globalization;
using HoopCore;

namespace Hoop;

/// <summary>`Hoop --check-connection`: validate the configured connection and report its class without ever
/// putting a credential or a conversation on stdout. One line only, stable keys, so a caller can grep
/// `connection=authenticated`. It does not touch the GUI.</summary>
public static class ConnectionCheck
{
    /// <summary>
    /// Exit code 0 only when every call succeeds; not-configured, login required and any
    /// non-cancellation failure all return 2, so the exit code alone cannot tell them apart.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        var address = new HoopLocalState().Address;
        // A missing or unparsable address both count as not configured.
        HoopAddress? hoop = address is not null && HoopAddress.TryParse(address, out var parsed) ? parsed : null;
        if (hoop is null) { await Console.Out.WriteLineAsync("connection=not-configured"); return 2; }

        var cookies = new OwnerCookieSource(preview: false);
        cookies.Use(hoop);
        // Cookies are refreshed before the client is built, so the client starts from the
        // refreshed source.
        await cookies.RefreshAsync();
        var api = new HoopApi(hoop, cookies.Source);
        try
        {
            var auth = await api.AuthStateAsync();
            if (!auth.Login) { await Console.Out.WriteLineAsync("connection=authentication-required"); return 2; }
            var identity = await api.IdentityAsync();
            var conversations = await api.ConversationsAsync();
            var tasks = await api.TasksAsync();
            await Console.Out.WriteLineAsync(string.Format(CultureInfo.InvariantCulture,
                "connection=authenticated identity={0} conversations={1} work={2}",
                identity.Name.Length > 0 ? "true" : "false", conversations.Conversations.Count, tasks.Count));
            return 0;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await Console.Out.WriteLineAsync("connection=" + HoopConnectionException.Classify(exception).Description);
            return 2;
        }
        finally { api.Dispose(); }
    }
}
