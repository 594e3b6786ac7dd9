/*
 * Protocol name strings kept as constants so callers share one spelling.
 */
namespace ZalmeVel.Core;

public static class Protocols
{
    public const string Astm = "ASTM";
    public const string Hl7v2 = "HL7v2";
    public const string Poct1A = "POCT1A";
    public const string Fhir = "FHIR";
    public const string Csv = "CSV";
}
