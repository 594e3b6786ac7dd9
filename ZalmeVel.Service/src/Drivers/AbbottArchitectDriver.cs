/*
 * Turns raw ASTM record text into normalized result messages and builds the client-side host query
 * that asks the analyzer for one identifier's results. BuildHostQuery yields a framed session,
 * BuildResponseMatcher decides when the reply text read back on the same connection is complete,
 * and Parse walks that reply record by record. Parse carries the sample id and QC state from each
 * O record onto every R record that follows, until the next O record replaces them.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// <summary>
/// Abbott Architect / Alinity — client-only host query: answers for one sample id or QC lot.
/// </summary>
public sealed class AbbottArchitectDriver : IDriver
{
    public string Protocol => "ASTM";

    public string? BuildHostQuery(FetchRequestPayload request)
    {
        // EQAS fetches and patient-id lookups return null, which the IDriver contract treats as
        // having no host-query operation for the request.
        if (request.FetchKind == "EQAS") return null; // no EQAS op on this analyzer
        // No host query for patient ids.
        if (request.IdentifierType == "PATIENT_ID") return null;
        // A QC_LOT identifier sends status code O in the Q record and any other identifier sends
        // R; the test field is always ALL.
        return AstmHostQuery.BuildSession(new[]
        {
            AstmHostQuery.Header(),
            AstmHostQuery.QueryRecord(request.IdentifierValue, "ALL",
                request.IdentifierType == "QC_LOT" ? "O" : "R"),
            AstmHostQuery.Terminator(),
        });
    }

    public Func<string, bool> BuildResponseMatcher(FetchRequestPayload request)
    {
        var needle = request.IdentifierValue;
        // Completion is a case-insensitive substring test, so the session counts as complete as
        // soon as the identifier text appears anywhere in what has arrived.
        return session => session.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        var results = new List<NormalizedMessage>();
        var lines = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        string? sample = null;
        bool qc = false;

        foreach (var line in lines)
        {
            var f = AstmFields.Split(line);
            switch (AstmFields.At(f, 0))
            {
                case "O":
                    sample = AstmFields.At(f, 2);
                    var action = AstmFields.At(f, 11) ?? "";
                    qc = action.Equals("Q", StringComparison.OrdinalIgnoreCase);
                    // QC is decided in three steps: action code Q in field 11, then the
                    // connection's QC sample-id regex, then a QC or CTRL prefix. An invalid regex
                    // throws, the exception is swallowed, and the prefix check decides.
                    if (!qc && ctx.QcSampleIdPattern != null && sample != null)
                    {
                        // Control Mapping override of the QC/CTRL prefix convention below.
                        try { qc = Regex.IsMatch(sample, ctx.QcSampleIdPattern); } catch { }
                    }
                    if (!qc && sample != null && (sample.StartsWith("QC", StringComparison.OrdinalIgnoreCase)
                                               || sample.StartsWith("CTRL", StringComparison.OrdinalIgnoreCase)))
                        qc = true;
                    break;
                case "R":
                {
                    // The test code is component 3 of field 2, so "^^^160^TSH^UNDILUTED" yields
                    // "160"; a missing field or component gives an empty string.
                    var testRaw = AstmFields.Component(f, 2, 3) ?? "";
                    var result = AstmFields.At(f, 3) ?? "";
                    var unit = AstmFields.At(f, 4);
                    var flag = AstmFields.At(f, 6);
                    var ts = AstmFields.At(f, 12);
                    // Text results leave ResultValue null, but the record is still emitted with
                    // its unit and flag.
                    var num = decimal.TryParse(result, NumberStyles.Number, CultureInfo.InvariantCulture, out var n)
                        ? n
                        : (decimal?)null;
                    results.Add(new NormalizedMessage(
                        VendorMessageId: $"ABBOTT-{ctx.ConnectionId}-{sample}-{testRaw}-{ts}",
                        ObservedAt: ParseTs(ts),
                        MessageKind: qc ? "QC" : "UNKNOWN",
                        AnalyzerTestCode: testRaw,
                        AnalyzerTestName: null,
                        SampleId: sample,
                        ResultValue: num,
                        ResultUnit: unit,
                        ResultFlags: flag,
                        OperatorId: null,
                        QcContext: qc ? new QcContext(sample, null, "Abbott") : null,
                        EventContext: null,
                        Protocol: "ASTM"));
                    break;
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Only the first 14 characters are read as yyyyMMddHHmmss in local time; shorter, empty or
    /// unparsable stamps fall back to the current UTC time.
    /// </summary>
    private static DateTimeOffset ParseTs(string? s) =>
        !string.IsNullOrEmpty(s) && s!.Length >= 14 && DateTimeOffset.TryParseExact(
            s[..14], "yyyyMMddHHmmss", null, DateTimeStyles.AssumeLocal, out var r) ? r : DateTimeOffset.UtcNow;
}
