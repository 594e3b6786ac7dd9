/*
 * Carries one fetch request's ID, kind, identifier type and identifier value to a driver.
 */
namespace ZalmeVel.Service.Drivers;

public sealed record FetchRequestPayload(
    long   FetchRequestId,
    string FetchKind,
    string IdentifierType,
    string IdentifierValue);
