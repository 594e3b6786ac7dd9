namespace ZalmeVel.Service.Diag;

/// <summary>
/// Positional record, so equality compares all eight values; the advice texts default to empty,
/// extra and connection_id to null.
/// </summary>
public sealed record DiagCheck(
    string id,
    string status,
    string title_en,
    string title_hi,
    string advice_en = "",
    string advice_hi = "",
    string? extra = null,
    long? connection_id = null);
