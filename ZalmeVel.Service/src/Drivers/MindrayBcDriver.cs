using System.Globalization;
using System.Text.RegularExpressions;
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// Mindray BC dizisi (BC-5380/6880/6390). ASTM E1381 / LIS2-A2.
public sealed class MindrayBcDriver : IDriver
{
    public string Protocol => "ASTM";

    public string? BuildHostQuery(FetchRequestPayload request)
    {
        if (request.FetchKind == "EQAS")       return null;
        // EQAS fetches and patient-ID lookups return null, so no host query is built for them.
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
        // The matcher only checks that the identifier text appears anywhere in the session,
        // ignoring case, so a short identifier can match unrelated sessions.
        var needle = request.IdentifierValue;
        return session => session.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        // Records are split on CR only; empty pieces from trailing CRs are dropped.
        var records = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var outList = new List<NormalizedMessage>();

        string? currentSampleId = null;
        bool    isQc            = false;
        string? qcLot           = null;
        int?    qcLevel         = null;

        foreach (var rec in records)
        {
            // Sample, QC and lot state carries over from earlier records, so each R record takes
            // its context from the last O and the Z that followed that O.
            var f = AstmFields.Split(rec);
            var t = AstmFields.At(f, 0);

            switch (t)
            {
                case "O":
                    currentSampleId = AstmFields.At(f, 2);
                    // A new sample starts without lot and level; only its own Z record sets them.
                    qcLot = null; qcLevel = null;
                    var actionCode = AstmFields.At(f, 11) ?? "";
                    // Action code "Q" marks QC; otherwise the connection's sample-ID pattern may
                    // still mark it.
                    isQc = actionCode.Equals("Q", StringComparison.OrdinalIgnoreCase);
                    if (!isQc && ctx.QcSampleIdPattern is not null && currentSampleId is not null)
                    {
                        // A pattern that does not compile leaves the sample as non-QC instead of
                        // failing the whole parse.
                        try { isQc = Regex.IsMatch(currentSampleId, ctx.QcSampleIdPattern); }
                        catch { /* invalid regex — ignore */ }
                    }
                    break;

                case "Z":
                    // The Z record's lot and level apply to the sample of the O record before it.
                    qcLot = AstmFields.At(f, 2);
                    if (int.TryParse(AstmFields.At(f, 3), out var lvl)) qcLevel = lvl;
                    // A lot alone is enough to mark QC, even when the O record said otherwise.
                    if (qcLot is not null) isQc = true;
                    break;

                case "R":
                    var test = AstmFields.Component(f, 2, 3) ?? "";
                    var raw  = AstmFields.At(f, 3) ?? "";
                    var unit = AstmFields.At(f, 4);
                    var flag = AstmFields.At(f, 6);
                    var ts   = AstmFields.At(f, 12);

                    // Value is read with '.' as the decimal point on any PC; text that does not parse
                    // gives a null value but the result is still emitted.
                    decimal? value = decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

                    // The ID joins connection, sample, test and timestamp; two R records with the
                    // same test and timestamp in one sample give the same ID.
                    outList.Add(new NormalizedMessage(
                        $"MINDRAY-{ctx.ConnectionId}-{currentSampleId}-{test}-{ts}",
                        ParseTs(ts),
                        isQc ? "QC" : "UNKNOWN",
                        test,
                        null,
                        currentSampleId,
                        value,
                        unit,
                        flag,
                        null,
                        isQc ? new QcContext(qcLot ?? currentSampleId!, qcLevel, "Mindray", null) : null,
                        null,
                        "ASTM"));
                    break;
            }
        }
        return outList;
    }

    /// <summary>
    /// Only the first 14 characters are read as local time; a shorter or unparsable stamp falls
    /// back to the current UTC time.
    /// </summary>
    private static DateTimeOffset ParseTs(string? s) =>
        string.IsNullOrEmpty(s) || s.Length < 14 ||
        !DateTimeOffset.TryParseExact(s[..14], "yyyyMMddHHmmss",
            null, DateTimeStyles.AssumeLocal, out var dt)
            ? DateTimeOffset.UtcNow
            : dt;
}
