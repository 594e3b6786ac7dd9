using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZalmeVel.Service.Security;

/// <summary>
/// Checks that new settings (connections) came from talvavio.com — never trust
/// an unsigned file that might have been written by anything running on the computer.
/// </summary>
public static class ConfigSignature
{
    public static string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENWYG2ueoIa3TMjSecaQLiXiNKzC9
ui9/0/TtlRq7adzRU1t6UbLMVeGEqOXKCXzmGpmpAHP9buGAN6NQXR6DdQ==
-----END PUBLIC KEY-----
""";
    // last settings version that were accepted — so an older (signed) version can't be replayed
    private static string PinFile => Path.Combine(AgentPaths.SecureDir, "config-signed.json");

    /// <summary>
    /// A missing or unreadable pin file gives null, which lets any version through, not just newer
    /// ones.
    /// </summary>
    public static Pin? LoadPin() { try { return JsonSerializer.Deserialize<Pin>(File.ReadAllText(PinFile)); } catch { return null; } }
    /// <summary>
    /// A failed write is swallowed, so the replay guard can stay on an older version without any
    /// warning.
    /// </summary>
    public static void SavePin(long v) { try { File.WriteAllText(PinFile, JsonSerializer.Serialize(new Pin(v, DateTimeOffset.Now))); } catch { } }

    /// <summary>Checks the signature and the inside of the package. Nothing returned = never trust it.</summary>
    public static bool Verify(string payloadB64, string sigB64, long expectedAgentId,
                              out Signed? payload, out string why, string? pemOverride = null)
    {
        payload = null; why = "";
        try
        {
            var pem = pemOverride ?? PublicKeyPem;
            // A key text still holding the "@@" marker means no real key was built in, so nothing
            // can be checked.
            if (pem.Contains("@@")) { why = "this build has no settings key"; return false; }
            if (string.IsNullOrEmpty(payloadB64) || string.IsNullOrEmpty(sigB64)) { why = "unsigned"; return false; }
            var body = Convert.FromBase64String(payloadB64);
            var sig  = Convert.FromBase64String(sigB64);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(pem);
            // The signature covers the raw decoded bytes, so the payload must be checked before it
            // is parsed as JSON.
            if (!ec.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            { why = "signature does not match"; return false; }

            // Numbers may arrive as JSON strings, so "7" and 7 both read as version 7.
            payload = JsonSerializer.Deserialize<Signed>(System.Text.Encoding.UTF8.GetString(body),
                          new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowReadingFromString });
            if (payload is null) { why = "empty payload"; return false; }
            // An expected id of zero or less skips this check, so the settings are accepted for
            // any agent.
            if (expectedAgentId > 0 && payload.agent_id != expectedAgentId)
            { why = $"settings are for agent #{payload.agent_id}, not this one"; payload = null; return false; }
            var pin = LoadPin();
            // An equal version still passes, so the settings already applied can be sent again;
            // only older ones are turned away.
            if (pin is not null && payload.version < pin.last_version)
            { why = $"older settings (v{payload.version}) than already applied (v{pin.last_version})"; payload = null; return false; }
            // The pin is not updated here; the caller must call SavePin after the settings are
            // actually applied.
            return true;
        }
        catch (Exception ex) { why = ex.Message; payload = null; return false; }
    }

    /// <summary>true if this build has a key to check signatures with</summary>
    public static bool Available => !PublicKeyPem.Contains("@@");

    public static void ResetPin() { try { File.Delete(PinFile); } catch { } }

    public sealed record Signed(long version, long agent_id, string issued_at, JsonElement connections);
    public sealed record Pin(long last_version, DateTimeOffset at);
}
