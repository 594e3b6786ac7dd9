namespace ZalmeVel.Service.Profiles;

/// <summary>Result of matching an analyzer against the built-in profiles.</summary>
public sealed record ProfileMatch(
    string id,
    string name,
    string confidence,
    string evidence,
    string qc_rule,
    string[] settings,
    string[] limitations);
