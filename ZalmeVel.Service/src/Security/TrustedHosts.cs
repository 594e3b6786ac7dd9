namespace ZalmeVel.Service.Security;

/// <summary>
/// The only addresses the agent is allowed to talk to: https state at talvavio.com.
/// Large organizations can add their own server on top, with the TALVAVIO_TRUSTED_HOSTS setting —
/// nothing is sent until the address has been checked here.
/// </summary>
public static class TrustedHosts
{
    private static readonly string[] Allowed = ["talvavio.com"];

    private static IEnumerable<string> Extra =>
        (Environment.GetEnvironmentVariable("TALVAVIO_TRUSTED_HOSTS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static bool IsTrusted(string? url) => IsTrusted(url, out _);

    /// <summary>Checks the address. If it fails, why explains what was wrong.</summary>
    public static bool IsTrusted(string? url, out string why)
    {
        why = "";
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
        { why = "not a valid address"; return false; }

        var host = u.Host.ToLowerInvariant();

        // this clinic's own server (useful when testing on one's own computer)
        var ownServer = Extra.Any(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase));

        // always https — an open (plain) route is only allowed for the clinic's own server
        if (u.Scheme != Uri.UriSchemeHttps && !(ownServer && u.Scheme == Uri.UriSchemeHttp)) { why = "only https:// is allowed"; return false; }
        // Addresses with a user name or password are refused for every host, including the extra
        // hosts.
        if (!string.IsNullOrEmpty(u.UserInfo)) { why = "user name in address"; return false; }

        // An extra host skips the talvavio.com check and may use http as well as https.
        if (ownServer) return true;                                        // tested on this clinic's own server

        // sub-hosts of talvavio.com are also allowed, anything else is not
        if (Allowed.Any(a => host == a || host.EndsWith("." + a, StringComparison.Ordinal))) return true;

        why = host + " is not a talvavio.com address"; return false;
    }
}
