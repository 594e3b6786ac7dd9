/*
 * Turns ASTM sessions from Roche cobas analyzers into normalized messages, and builds the host
 * query that asks an analyzer for stored results. Parse walks carriage-return-separated records in
 * order. Each O record sets the current sample and its QC and calibrator flags, and these carry
 * over to the R records after it. M calibration notes become calibration events. BuildHostQuery
 * produces no query for EQAS fetches or patient-ID lookups, and BuildResponseMatcher recognizes a
 * reply by the identifier text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// Roche cobas c / pro / e dizisi. ASTM.
/// cobas sistemlerde bir tarama (test panel) her analit için ayrı R kaydı yayınlar.
public sealed class RocheCobasDriver : IDriver
{
    public string Protocol => "ASTM";

    public string? BuildHostQuery(FetchRequestPayload request)
    {
        // Returning null here means no query text is built for these two cases; every other kind
        // or type gets a header, query and terminator session.
        if (request.FetchKind == "EQAS")          return null;
        if (request.IdentifierType == "PATIENT_ID") return null;

        return AstmHostQuery.BuildSession(new[]
        {
            AstmHostQuery.Header("ZalmeVel", "P|1"),
            AstmHostQuery.QueryRecord(
                request.IdentifierValue,
                "ALL",
                request.IdentifierType == "QC_LOT" ? "O" : "R",
                1),
            AstmHostQuery.Terminator()
        });
    }

    public Func<string, bool> BuildResponseMatcher(FetchRequestPayload request)
    {
        // The match is a case-insensitive substring test, so identifier "ab12" accepts any session
        // text containing "AB12".
        var needle = request.IdentifierValue;
        return session => session.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        // Removing empty entries keeps a trailing or doubled carriage return from producing a
        // blank record.
        var records = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var outList = new List<NormalizedMessage>();

        // These values live for the whole payload, so an R record that comes before any O record
        // gets a null sample ID and is reported as non-QC.
        string? currentSampleId = null;
        bool    isQc            = false;
        bool    isCalibrator    = false;

        foreach (var rec in records)
        {
            var f = AstmFields.Split(rec);
            var t = AstmFields.At(f, 0);

            switch (t)
            {
                case "O":
                    currentSampleId  = AstmFields.At(f, 2);
                    var actionCode   = AstmFields.At(f, 11) ?? "";
                    // Both flags are recomputed on every O record, so one sample's QC or
                    // calibrator status never leaks into the next.
                    isQc             = actionCode.Equals("Q", StringComparison.OrdinalIgnoreCase);
                    // Action code "C" marks a calibrator; its results are skipped below rather
                    // than reported as QC or unknown.
                    isCalibrator     = actionCode.Equals("C", StringComparison.OrdinalIgnoreCase);
                    if (!isQc && !isCalibrator && ctx.QcSampleIdPattern is not null && currentSampleId is not null)
                    {
                        try { isQc = Regex.IsMatch(currentSampleId, ctx.QcSampleIdPattern); }
                        catch { }
                    }
                    break;

                case "M":  // Roche calibration notes
                    var kind = AstmFields.Component(f, 2, 0)?.ToUpperInvariant() ?? "";
                    if (kind == "CALIBRATION")
                    {
                        // A missing result is treated as PASS, and an unrecognized result such as
                        // "ABORT" also maps to CAL_PASS. Only "FAIL" gives an ERROR-severity
                        // event.
                        var result = AstmFields.Component(f, 2, 3)?.ToUpperInvariant() ?? "PASS";
                        string eventCode = result switch
                        {
                            "PASS" => "CAL_PASS",
                            "FAIL" => "CAL_FAIL",
                            "WARN" or "WARNING" => "CAL_CONDITIONAL",
                            _ => "CAL_PASS"
                        };
                        // The event ID takes a fresh GUID, so every note yields a distinct ID. The
                        // timestamp is the current UTC time, not a time from the record, and the
                        // subject falls back to "DEVICE" when component 2 is missing.
                        outList.Add(new NormalizedMessage(
                            $"ROCHE-EVT-{ctx.ConnectionId}-{Guid.NewGuid():N}",
                            DateTimeOffset.UtcNow,
                            "CALIBRATION",
                            AstmFields.Component(f, 2, 2) ?? "DEVICE",
                            null, null, null, null, null, null,
                            null,
                            new EventContext(eventCode, eventCode == "CAL_FAIL" ? "ERROR" : "INFO", null, null, null, null),
                            "ASTM"));
                    }
                    break;

                case "R":
                    if (isCalibrator) break;
                    var test = AstmFields.Component(f, 2, 3) ?? "";
                    var raw  = AstmFields.At(f, 3) ?? "";
                    var unit = AstmFields.At(f, 4);
                    var flag = AstmFields.At(f, 6);
                    var ts   = AstmFields.At(f, 12);

                    // Values such as ">500" or "<0.5" do not parse, so the value is null, but the
                    // result is still emitted.
                    decimal? value = decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

                    // The ID joins connection, sample, test and the raw timestamp text, so a
                    // missing part leaves an empty segment, as in "ROCHE-7--GLU-". QC results use
                    // the sample ID as the QC key, with no level.
                    outList.Add(new NormalizedMessage(
                        $"ROCHE-{ctx.ConnectionId}-{currentSampleId}-{test}-{ts}",
                        ParseTs(ts),
                        isQc ? "QC" : "UNKNOWN",
                        test,
                        null,
                        currentSampleId,
                        value, unit, flag,
                        null,
                        isQc ? new QcContext(currentSampleId!, null, "Roche", null) : null,
                        null,
                        "ASTM"));
                    break;
            }
        }
        return outList;
    }

    /// <summary>
    /// Only the first 14 characters are read as local time, so any trailing text is ignored.
    /// Shorter or unparsable text falls back to the current UTC time.
    /// </summary>
    private static DateTimeOffset ParseTs(string? s) =>
        string.IsNullOrEmpty(s) || s.Length < 14 ||
        !DateTimeOffset.TryParseExact(s[..14], "yyyyMMddHHmmss",
            null, DateTimeStyles.AssumeLocal, out var dt)
            ? DateTimeOffset.UtcNow
            : dt;
}
