namespace ZalmeVel.Service.Profiles;

/// <summary>
/// An instrument profile: what an analyzer model is, how it is connected and what it sends.
/// </summary>
public sealed record AnalyzerProfile(
    string   Id,
    string   Name,
    string   Maker,
    string   Protocol,
    string?  Link,
    string?  SenderPattern,
    string?  ProgramPattern,
    string?  QcRule,
    string?  QcRuleValue,
    int?     TypicalPort,
    string?  Serial,
    string[]? AnalyzerSettings,
    string[]? Limitations,
    string? SampleQc,
    string? SamplePatient);
