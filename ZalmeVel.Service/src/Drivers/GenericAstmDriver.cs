/*
 * Parses an ASTM payload, split on carriage returns, into one normalized message per R record.
 * Each message carries the sample id and QC flag from the most recent O record. QC comes only from
 * action code Q in field 11 or from the connection's QC sample-id regex; there is no prefix
 * fallback here.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

public sealed class GenericAstmDriver : IDriver
{
    public string Protocol => "ASTM";

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        var lines = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var results = new List<NormalizedMessage>();
        string? currentSample = null;
        bool isQc = false;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var f = line.Split('|');

            // H, P, L and unknown record types are skipped. An R record that comes before any O
            // record gets a null sample id and is never QC.
            switch (f[0])
            {
                case "H":
                case "P":
                case "L":
                    break;
                case "O":
                    currentSample = f.Length > 2 ? f[2] : null;
                    isQc = f.Length > 11 && string.Equals(f[11], "Q", StringComparison.OrdinalIgnoreCase);
                    if (!isQc && ctx.QcSampleIdPattern != null && currentSample != null)
                    {
                        // An invalid pattern throws inside IsMatch; the exception is swallowed and
                        // the record stays non-QC.
                        try { isQc = Regex.IsMatch(currentSample, ctx.QcSampleIdPattern); } catch { }
                    }
                    break;
                case "R":
                {
                    // field 2 is "^^^ALB" — drop the empty leading components
                    var testRaw = f.Length > 2 ? f[2].TrimStart('^') : "";
                    var analyzerValue = f.Length > 3 ? f[3] : "";
                    var unit = f.Length > 4 ? f[4] : null;
                    var flag = f.Length > 6 ? f[6] : null;
                    // Without field 12 the observation time is the current UTC time, and that time
                    // then also becomes part of the message id.
                    var ts = f.Length > 12 ? ParseAstmTs(f[12]) : DateTimeOffset.UtcNow;
                    decimal? numeric = decimal.TryParse(analyzerValue, NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var parsedNumeric)
                        ? parsedNumeric
                        : null;

                    // The id joins the connection id, the sample ("?" when none), the test code
                    // and the round-trip timestamp. TrimStart strips only leading carets, so
                    // "^^^717^1" keeps its tail and yields test code "717^1".
                    results.Add(new NormalizedMessage(
                        VendorMessageId: $"{ctx.ConnectionId}-{currentSample ?? "?"}-{testRaw}-{ts:O}",
                        ObservedAt: ts,
                        MessageKind: isQc ? "QC" : "UNKNOWN",
                        AnalyzerTestCode: testRaw,
                        AnalyzerTestName: null,
                        SampleId: currentSample,
                        ResultValue: numeric,
                        ResultUnit: unit,
                        ResultFlags: flag,
                        OperatorId: null,
                        QcContext: isQc ? new QcContext(currentSample, null) : null,
                        EventContext: null,
                        Protocol: "ASTM"));
                    break;
                }
                default:
                    break;
            }
        }

        return results;
    }

    /// <summary>
    /// Reads only the first 14 characters as yyyyMMddHHmmss, so trailing fraction or zone digits
    /// are ignored. Anything shorter or unparsable returns the current UTC time rather than
    /// failing.
    /// </summary>
    private static DateTimeOffset ParseAstmTs(string s)
    {
        // 20260618101530 → assume local time (analyzer has no TZ)
        if (s.Length >= 14 && DateTimeOffset.TryParseExact(
                s[..14], "yyyyMMddHHmmss", null,
                System.Globalization.DateTimeStyles.AssumeLocal, out var parsed))
            return parsed;
        return DateTimeOffset.UtcNow;
    }
}
