/*
 * Fetches update installers and decides which stored installer may be trusted. A download is
 * hashed, and its hash is stored under its file name in hashes.json. StillVerified re-hashes a
 * file against that record, and PreviousInstaller combines that check with the version helpers to
 * pick a rollback target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalmeVel.Service.Workers {
    public sealed partial class UpdateWorker {

        /// <summary>
        /// Three redirects are followed, each resolved against the current address and checked by
        /// TrustedHosts first. At hop 3 a redirect is not followed, so EnsureSuccessStatusCode
        /// throws on it.
        /// </summary>
        private static async Task DownloadAsync(string url, string file, CancellationToken ct) {
            using HttpClient http = new(new SocketsHttpHandler { AllowAutoRedirect = false })   // hops are checked ourselves
            { Timeout = TimeSpan.FromMinutes(20) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("ZalmeVel/" + ThisAssembly.Version);
            string partial = file + ".part";
            string current = url;
            for (int hop = 0; ; hop++) {
                using HttpResponseMessage resp = await http.GetAsync(current, HttpCompletionOption.ResponseHeadersRead, ct);
                int code = (int)resp.StatusCode;
                if (code is >= 300 and < 400 && resp.Headers.Location != null && hop < 3) {
                    string next = new Uri(new Uri(current), resp.Headers.Location).ToString();
                    if (!Security.TrustedHosts.IsTrusted(next, out string why)) throw new InvalidOperationException("download redirected to " + next + " (" + why + ")");
                    current = next; continue;
                }
                resp.EnsureSuccessStatusCode();
                // Only a declared Content-Length above 300 MB is refused; without that header the
                // body is copied in full.
                if ((resp.Content.Headers.ContentLength ?? 0) > 300_000_000) throw new InvalidOperationException("installer too large");
                await using var src = await resp.Content.ReadAsStreamAsync(ct);
                await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true))
                    await src.CopyToAsync(dst, ct);
                await src.DisposeAsync(); resp.Dispose();
                // The write stream is closed at the end of the using block above, so the rename
                // can replace an older file of the same name.
                File.Move(partial, file, overwrite: true);
                return;
            }
        }

        internal static string Sha256Of(string file) {
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        private static Dictionary<string, string> Hashes() {
            // A missing or unreadable hashes.json yields an empty map, in which case no installer
            // counts as verified.
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(HashesFile)) ?? new(); }
            catch { return new(); }
        }
        private static void RecordHash(string file, string sha) {
            // Read-modify-write keyed by bare file name; a failed write is ignored, leaving the
            // hash unrecorded.
            var h = Hashes(); h[Path.GetFileName(file)] = sha;
            try { File.WriteAllText(HashesFile, JsonSerializer.Serialize(h)); } catch { }
        }

        /// <summary>An installer in updates\ may only be used if we verified its hash ourselves.</summary>
        private static bool StillVerified(string file) {
            try { return Hashes().TryGetValue(Path.GetFileName(file), out var sha)
                         && string.Equals(sha, Sha256Of(file), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        internal static Version ParseVersion(string v) {
            int cut = v.IndexOfAny(new[] { '+', '-' });
            // "3.1-beta" becomes "3.1", then "3.1.0" below.
            if (cut > 0) v = v[..cut];
            if (v.Count(ch => ch == '.') == 1) v += ".0";   // two-part versions get a third part
            // Strings that still fail to parse, such as "v3", become 0.0.
            return Version.TryParse(v, out var parsed) && parsed != null ? parsed : new Version(0, 0);
        }
        internal static bool IsNewer(string candidate, string current) {
            // Strip build/prerelease suffixes and read "3.1" as "3.1.0".
            static string Norm(string v) { int cut = v.IndexOfAny(new[] { '+', '-' }); v = cut > 0 ? v[..cut] : v; return v.Count(c => c == '.') == 1 ? v + ".0" : v; }
            // Either side unparseable gives false. "3.10" against "3.9.2" compares 3.10.0 > 3.9.2,
            // so true.
            return Version.TryParse(Norm(candidate), out var a) && Version.TryParse(Norm(current), out var b) && a > b;
        }

        /// <summary>`start`/`end` may wrap midnight (e.g. 22:00–02:00). Unparseable input falls back to 01:00–04:00.</summary>
        internal static bool InWindow(string start, string end, TimeSpan? nowOverride = null) {
            if (!TimeSpan.TryParse(start, out var a) || !TimeSpan.TryParse(end, out var b)) { a = new TimeSpan(1, 0, 0); b = new TimeSpan(4, 0, 0); }
            TimeSpan now = nowOverride ?? DateTime.Now.TimeOfDay;
            // For 22:00–02:00, a > b, so 23:30 and 01:00 fall inside and 03:00 does not. Equal
            // start and end make the window empty.
            return a <= b ? now >= a && now < b : now >= a || now < b;
        }

        /// <summary>The newest verified installer that is not newer than the running version — the
        /// installer to roll back to.</summary>
        internal static string? PreviousInstaller(string? dir = null, string? running = null) {
            dir ??= UpdatesDir; running ??= ThisAssembly.Version;
            try {
                // An equal version passes the filter, so the running version's own installer
                // qualifies. Unparseable names also pass and sort last as 0.0. The hash check
                // applies only to UpdatesDir, and any error returns null.
                return Directory.GetFiles(dir, "ZalmeVel-Setup-*.exe")
                    .Where(f => !IsNewer(VersionOf(f), running))
                    .OrderByDescending(f => ParseVersion(VersionOf(f)))
                    .FirstOrDefault(f => dir != UpdatesDir || StillVerified(f));
            } catch { return null; }
        }

        internal static string VersionOf(string file) {
            // The version follows the last '-'; a name without one yields "0.0.0".
            string f = Path.GetFileNameWithoutExtension(file); int i = f.LastIndexOf('-');
            // "ZalmeVel-Setup-3.2.1.exe" yields "3.2.1".
            return i > 0 ? f[(i + 1)..] : "0.0.0";
        }
    }
}
