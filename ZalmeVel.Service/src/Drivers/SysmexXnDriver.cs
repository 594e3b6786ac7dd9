/*
 * Builds framed, checksummed ASTM host queries for Sysmex XN analyzers and turns their sessions
 * into normalized results and device events. BuildHostQuery assembles header, query and terminator
 * records and hands them to BuildSession for framing. BuildResponseMatcher searches replies for
 * the same rewritten identifier. Parse walks carriage-return-separated records: P records reset QC
 * from the patient name, O records set the sample and may turn QC on, the first C record fixes the
 * operation mode, M notes go through BuildEvent, and R records become results carrying that state.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// Sysmex XN-Series. ASTM Q/R kayıtları.
public sealed class SysmexXnDriver : IDriver
{
    public string Protocol => "ASTM";

    public string? BuildHostQuery(FetchRequestPayload request)
    {
        // Unlike the Roche driver, patient-ID lookups are still queried here; only EQAS fetches
        // yield no query.
        if (request.FetchKind == "EQAS") return null;

        // Every comma is replaced, so a DATE_RANGE value "A,B" is sent as "A..B".
        var idVal = request.IdentifierType == "DATE_RANGE" ? request.IdentifierValue.Replace(",", "..") : request.IdentifierValue;

        // The identifier sits in component 1 of field 2 of the Q record, after the leading "^".
        return BuildSession(new[]
        {
            "H|\\^&|||ZalmeVel|||||||P|1",
            "Q|1|^" + idVal + "||ALL||||||||O",
            "L|1|N"
        });
    }

    public Func<string, bool> BuildResponseMatcher(FetchRequestPayload request)
    {
        // A case-insensitive substring match on the identifier as the query sent it, so a
        // DATE_RANGE identifier has its comma replaced here too.
        var needle = request.IdentifierType == "DATE_RANGE" ? request.IdentifierValue.Replace(",", "..") : request.IdentifierValue;
        return session => session.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// XN Q/R/C frame build — checksums required by the analyzer's host transport.
    private static string BuildSession(string[] records)
    {
        // The session opens with ENQ. Each record is sent as STX, frame number, record, CR, ETX,
        // two checksum digits, and CR LF, and EOT closes the session.
        var sb = new StringBuilder();
        sb.Append('\u0005');
        for (int i = 0; i < records.Length; i++)
        {
            // Frame numbers run 1 to 7 and then wrap to 0, so the eighth record gets "0".
            var fn   = ((i + 1) % 8).ToString();
            var body = fn + records[i] + "\r";
            int sum = 0;
            // The checksum adds the ASCII codes of the frame number, the record and its CR, plus 3
            // for ETX, and keeps the low 8 bits as two uppercase hex digits. For the third record,
            // "3L|1|N\r" sums to 515, plus 3 gives 518, and 518 & 0xFF = 6, written as "06".
            foreach (var b in Encoding.ASCII.GetBytes(body)) sum += b;
            sum += 3 /* ETX in checksum */;
            var chk = (sum & 0xFF).ToString("X2");
            sb.Append('\u0002').Append(body).Append('\u0003').Append(chk).Append('\r').Append('\n');
        }
        sb.Append('\u0004');
        return sb.ToString();
    }

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        var records = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var outList = new List<NormalizedMessage>();

        string? currentSampleId = null;
        bool    isQc            = false;
        // Only the first C record's field 3 is kept, and it is attached to every later result in
        // the same payload.
        string? operationMode   = null;
        // This holds the sample ID of the first sample found to be QC, and every QC result in the
        // payload uses it as its QC key, even results from later samples.
        string? qcHintFromXnCheck = null;

        foreach (var rec in records)
        {
            var f = AstmFields.Split(rec);
            var t = AstmFields.At(f, 0);

            switch (t)
            {
                // Each P record starts a new patient, so QC is decided afresh for its results.
                case "P":
                    // Patient — sysmex embeds QC info into Patient with "XN-CHECK" in the name.
                    var pName = AstmFields.At(f, 5) ?? "";
                    // Each P record overwrites the flag, so QC found for one patient does not
                    // carry into the next patient.
                    isQc = pName.Contains("XN-CHECK", StringComparison.OrdinalIgnoreCase);
                    break;

                case "O":
                    currentSampleId = AstmFields.At(f, 2);
                    var actionCode  = AstmFields.At(f, 11);
                    // Action code "Q" only ever turns QC on; it never turns it back off.
                    if (string.Equals(actionCode, "Q", StringComparison.OrdinalIgnoreCase)) isQc = true;
                    // The pattern is tried only while QC is still false; an invalid pattern
                    // throws, the exception is swallowed, and the flag stays false.
                    if (!isQc && ctx.QcSampleIdPattern is not null && currentSampleId is not null)
                    {
                        try { isQc = Regex.IsMatch(currentSampleId, ctx.QcSampleIdPattern); } catch { }
                    }
                    if (isQc && qcHintFromXnCheck is null) qcHintFromXnCheck = currentSampleId;
                    break;

                case "C":
                    if (operationMode is null) operationMode = AstmFields.At(f, 3);
                    break;

                case "M":    // maintenance / calibration notes
                    // Only CALIBRATION and MAINTENANCE notes produce events; any other M record is
                    // ignored.
                    var nt = AstmFields.Component(f, 2, 0)?.ToUpperInvariant() ?? "";
                    if (nt == "CALIBRATION" || nt == "MAINTENANCE")
                    {
                        // The raw record is passed along, and BuildEvent splits it again to read
                        // the calibration result.
                        outList.Add(BuildEvent(rec, nt, ctx));
                    }
                    break;

                case "R":
                    var test = AstmFields.Component(f, 2, 3) ?? "";
                    var raw  = AstmFields.At(f, 3) ?? "";
                    var unit = AstmFields.At(f, 4);
                    var flag = AstmFields.At(f, 6);
                    var ts   = AstmFields.At(f, 12);

                    decimal? value = decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

                    // The operation mode from the first C record fills the tenth argument; it
                    // stays null if no C record came first.
                    outList.Add(new NormalizedMessage(
                        $"SYSMEX-{ctx.ConnectionId}-{currentSampleId}-{test}-{ts}",
                        ParseTs(ts),
                        isQc ? "QC" : "UNKNOWN",
                        test,
                        null,
                        currentSampleId,
                        value, unit, flag,
                        operationMode,
                        isQc ? new QcContext(qcHintFromXnCheck!, null, "Sysmex", null) : null,
                        null,
                        "ASTM"));
                    break;
            }
        }
        return outList;
    }

    private static NormalizedMessage BuildEvent(string rec, string kind, AgentConnectionContext ctx)
    {
        // A calibration note whose result (component 3 of field 2) is FAIL maps to CAL_FAIL at
        // ERROR severity; any other calibration note to CAL_PASS at INFO.
        var result = AstmFields.Component(AstmFields.Split(rec), 2, 3)?.ToUpperInvariant();
        // For a calibration note, only "FAIL" in any case gives CAL_FAIL; a missing or other
        // result gives CAL_PASS.
        var eventCode = kind switch
        {
            "CALIBRATION" => result == "FAIL" ? "CAL_FAIL" : "CAL_PASS",
            "MAINTENANCE" => "MAINT_DONE",
            _ => "ERR_UNKNOWN"
        };
        var sev = eventCode == "CAL_FAIL" ? "ERROR" : "INFO";
        // The event is stamped with the current UTC time and a fresh GUID, and its subject is
        // always "DEVICE".
        return new NormalizedMessage(
            $"SYSMEX-EVT-{ctx.ConnectionId}-{Guid.NewGuid():N}",
            DateTimeOffset.UtcNow,
            kind == "CALIBRATION" ? "CALIBRATION" : "MAINTENANCE",
            "DEVICE",
            null, null, null, null, null, null,
            null,
            new EventContext(eventCode, sev, null, null, null, null),
            "ASTM");
    }

    /// <summary>
    /// The first 14 characters are read as local time; shorter or invalid text gives the current
    /// UTC time.
    /// </summary>
    private static DateTimeOffset ParseTs(string? s) =>
        string.IsNullOrEmpty(s) || s.Length < 14 ||
        !DateTimeOffset.TryParseExact(s[..14], "yyyyMMddHHmmss",
            null, System.Globalization.DateTimeStyles.AssumeLocal, out var dt)
            ? DateTimeOffset.UtcNow
            : dt;
}
