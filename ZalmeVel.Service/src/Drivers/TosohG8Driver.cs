/*
 * Turns ASTM sessions from a Tosoh G8 into normalized HbA1c results and reagent-lot events. Parse
 * walks carriage-return-separated records in order. O records set the current sample and its QC
 * flag, the first Z record's field 2 is kept as the cartridge lot, M CARTRIDGE notes emit a
 * REAGENT_CHANGE event carrying the lot seen so far, and R records become results. Because that
 * state carries forward, the order of records in the payload decides which sample and lot each
 * message gets.
 */
using ZalmeVel.Core;

namespace ZalmeVel.Service.Drivers;

/// Tosoh G8 HbA1c analizörü. ASTM E1394 + Tosoh özel cartridge alanları.
/// Cartridge notu → reagent lot event'i.
public sealed class TosohG8Driver : IDriver
{
    public string Protocol => "ASTM";

    public IReadOnlyList<NormalizedMessage> Parse(string rawPayload, AgentConnectionContext ctx)
    {
        var records = rawPayload.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        var outList = new List<NormalizedMessage>();

        string? currentSampleId = null;
        bool    isQc            = false;
        string? cartridgeLot    = null;

        foreach (var rec in records)
        {
            var f = AstmFields.Split(rec);
            var t = AstmFields.At(f, 0);

            switch (t)
            {
                case "O":
                    // The QC flag is recomputed on every O record; a sample ID such as "qc-01"
                    // counts as QC even without action code "Q".
                    currentSampleId = AstmFields.At(f, 2);
                    var actionCode  = AstmFields.At(f, 11) ?? "";
                    // QC is action code "Q" or a sample ID starting with "QC", in any case; no
                    // configured pattern is used here.
                    isQc = actionCode.Equals("Q", StringComparison.OrdinalIgnoreCase)
                           || (currentSampleId?.StartsWith("QC", StringComparison.OrdinalIgnoreCase) ?? false);
                    break;

                case "Z":
                    // Tosoh cartridge lot — first one in the session is kept.
                    if (cartridgeLot is null) cartridgeLot = AstmFields.At(f, 2);
                    break;

                case "M":
                    var note = AstmFields.Component(f, 2, 0)?.ToUpperInvariant();
                    // The event carries the cartridge lot known at this point, so a CARTRIDGE note
                    // that arrives before any Z record has a null lot. Its timestamp is the
                    // current UTC time and its ID uses a fresh GUID.
                    if (note == "CARTRIDGE")
                    {
                        outList.Add(new NormalizedMessage(
                            $"TOSOH-EVT-{ctx.ConnectionId}-{Guid.NewGuid():N}",
                            DateTimeOffset.UtcNow,
                            "REAGENT_LOT",
                            "HbA1c",
                            null, null, null, null, null, null,
                            null,
                            new EventContext("REAGENT_CHANGE", "INFO", cartridgeLot, null, null, null),
                            "ASTM"));
                    }
                    break;

                case "R":
                    // A missing test component defaults to "HbA1c", so results from this analyzer
                    // always have a test name.
                    var test = AstmFields.Component(f, 2, 3) ?? "HbA1c";
                    var raw  = AstmFields.At(f, 3) ?? "";
                    var unit = AstmFields.At(f, 4);
                    var ts   = AstmFields.At(f, 12);
                    decimal? value = decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

                    // Field 6 is not read, so the flag is always null. QC results use the sample
                    // ID, not the cartridge lot, as their QC key, with no level.
                    outList.Add(new NormalizedMessage(
                        $"TOSOH-{ctx.ConnectionId}-{currentSampleId}-{test}-{ts}",
                        ParseTs(ts),
                        isQc ? "QC" : "UNKNOWN",
                        test,
                        null,
                        currentSampleId,
                        value, unit, null,
                        null,
                        isQc ? new QcContext(currentSampleId!, null, "Tosoh", null) : null,
                        null,
                        "ASTM"));
                    break;
            }
        }
        return outList;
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
