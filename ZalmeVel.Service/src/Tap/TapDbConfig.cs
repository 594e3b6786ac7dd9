/*
 * Immutable settings: database connection, query, minute interval and watermark column; the date
 * and time columns default to null.
 */
namespace ZalmeVel.Service.Tap;

public sealed record TapDbConfig(
    string Kind, string Host, int? Port, string Database, string User, string Pass,
    string Query, int EveryMinutes, string WatermarkColumn,
    string? DateColumn = null, string? TimeColumn = null);
