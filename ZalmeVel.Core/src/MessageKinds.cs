/*
 * Defines the message-kind strings and decides which kinds may be forwarded.
 */
namespace ZalmeVel.Core;

public static class MessageKinds
{
    public const string Qc = "QC";
    public const string Patient = "PATIENT";
    public const string Calibration = "CALIBRATION";
    public const string Maintenance = "MAINTENANCE";
    public const string Error = "ERROR";
    public const string ReagentLot = "REAGENT_LOT";
    public const string Unknown = "UNKNOWN";

    /// <summary>
    /// Matching is exact and case-sensitive, so Patient, Unknown, null and any other string return
    /// false.
    /// </summary>
    public static bool IsForwardable(string kind) =>
        kind == Qc || kind == Calibration || kind == Maintenance || kind == Error || kind == ReagentLot;
}
