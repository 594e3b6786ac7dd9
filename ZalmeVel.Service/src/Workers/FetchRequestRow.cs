namespace ZalmeVel.Service.Workers;

/// <summary>one row from /api/agent/fetch-requests — a "go fetch these samples now" bag.
/// Ephemeral: polled, fetched, acked — never persisted.</summary>
public sealed record FetchRequestRow(
    long id,
    long analyzer_connection_id,
    string fetch_kind,          // identifier | range
    string identifier_type,     // barcode | sid | sample_id
    string identifier_value,
    string sample_id,
    object? test_codes,
    string requested_at,
    string? range_from = null,
    string? range_to = null,
    string? method = null,      // Haematology | Biochemistry | Immunology | Other
    System.Text.Json.JsonElement? db = null);
