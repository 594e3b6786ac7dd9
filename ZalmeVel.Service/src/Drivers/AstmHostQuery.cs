using System.Globalization;
using System.Text;

namespace ZalmeVel.Service.Drivers;

/// <summary>Field/component split helpers for ASTM records.</summary>
internal static class AstmFields
{
    /// <summary>
    /// Only the '|' field separator is used; a different separator declared in the H record is
    /// ignored.
    /// </summary>
    public static string[] Split(string record) => record.Split('|');

    /// <summary>
    /// Out-of-range indexes give null instead of throwing, so short records are read safely.
    /// </summary>
    public static string? At(string[] fields, int idx) =>
        idx >= 0 && idx < fields.Length ? fields[idx] : null;

    public static string? Component(string[] fields, int fieldIdx, int componentIdx)
    {
        var field = At(fields, fieldIdx);
        if (field is null) return null;
        var c = field.Split('^');
        // Null both when the field is missing and when it has fewer components.
        return componentIdx < c.Length ? c[componentIdx] : null;
    }
}

/// <summary>
/// Client-side ASTM (E1381/1394) session builder for host-query analyzers.
/// It opens with ENQ, frames records, and ends with EOT.
/// Framing: &lt;STX&gt; ⟨frame#⟩ ⟨record⟩ &lt;CR&gt; &lt;ETX&gt; ⟨checksum2⟩ CR LF.
/// </summary>
internal static class AstmHostQuery
{
    private const char ENQ = '\u0005';
    private const char STX = '\u0002';
    private const char ETX = '\u0003';
    private const char EOT = '\u0004';
    private const char CR = '\r';
    private const char LF = '\n';

    /// <summary>Builds ENQ + framed records (frame numbers cycle 1-8) + EOT, ready to write.</summary>
    public static string BuildSession(IEnumerable<string> records)
    {
        var sb = new StringBuilder();
        sb.Append(ENQ);
        // Frames count 1–8 and wrap, e.g. the ninth record gets frame 1.
        int frame = 0;
        foreach (var record in records)
        {
            var frameChar = ((frame++ % 8) + 1).ToString(CultureInfo.InvariantCulture); // 1-8 cycling
            // The record's trailing CR sits inside the checksummed body, before ETX.
            var body = frameChar + record + "\r";
            int sum = 0;
            foreach (var b in Encoding.ASCII.GetBytes(body)) sum += b;
            // ETX counts in the checksum; STX does not.
            sum += ETX; // checksum = sum of bytes STX is excluded -> starts at frame#
            // Only the low 8 bits are kept, written as two uppercase hex digits, e.g. a sum of
            // 0x2A7 gives "A7".
            var checksum = (sum & 0xFF).ToString("X2");
            sb.Append(STX).Append(body).Append(ETX).Append(checksum).Append(CR).Append(LF);
        }
        sb.Append(EOT);
        return sb.ToString();
    }

    /// <summary>
    /// The default version "P|1" fills two fields, giving processing id P and version 1.
    /// </summary>
    public static string Header(string senderId = "ZalmeVel", string version = "P|1") =>
        "H|\\^&|||" + senderId + "|||||||" + version;

    public static string Terminator() => "L|1|N";

    /// <summary>Host-query (Q) record.</summary>
    public static string QueryRecord(string identifier, string testId = "ALL",
        string statusCode = "O", int seq = 1) =>
        $"Q|{seq}|^{identifier}||{testId}||||||||{statusCode}";
}
