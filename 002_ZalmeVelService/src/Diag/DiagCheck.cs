namespace ZalmeVel.Service.Diag;

/// <summary>
/// Positional record, so equality compares all eight values; detail and connection_id default to
/// null.
/// </summary>
public sealed record DiagCheck(
    string id,
    string status,
    string title_en,
    string title_hi,
    string advice_en,
    string advice_hi,
    string? detail = null,
    long? connection_id = null);
