using System.ComponentModel.DataAnnotations;

namespace ZalmeVel.Outbox;

// One row per parsed result set awaiting (or failed) upload.
//
// FlushedAt semantics: NULL means "not yet confirmed uploaded" (still in the
// backlog), set means the row was marked done. FlushAttempts/LastError are
// diagnostics for failed uploads.
public class OutboxRow
{
    [Key] public long Id { get; set; }
    /// <summary>
    /// Identifies the instrument connection the payload arrived on.
    /// </summary>
    public long AnalyzerConnectionId { get; set; }
    public string Protocol { get; set; } = "";
    public string RawPayload { get; set; } = "";
    /// <summary>
    /// Has no initializer, unlike Protocol and RawPayload, so a new row leaves it null.
    /// </summary>
    public string NormalizedJson { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }

    // Flush-pipeline fields.
    public DateTimeOffset? FlushedAt { get; set; }   // null == not yet uploaded (still in backlog)
    /// <summary>
    /// Counts upload tries for this row; stays zero until a flush is attempted.
    /// </summary>
    public int FlushAttempts { get; set; }
    public string? LastError { get; set; }
}
