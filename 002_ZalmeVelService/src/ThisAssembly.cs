using System.Reflection;

/// <summary>
/// The agent's version as the build stamps it (the Version property of the Service project); the
/// update check, the heartbeat and the status file all report this one value.
/// </summary>
public static class ThisAssembly
{
    public static readonly string Version =
        typeof(ThisAssembly).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(ThisAssembly).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
