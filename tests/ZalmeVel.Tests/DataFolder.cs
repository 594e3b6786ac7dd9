using ZalmeVel.Service;

namespace ZalmeVel.Tests;

/// <summary>
/// AgentPaths is static, so every test that points the data folder somewhere joins this
/// collection and runs alone.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataFolderCollection { public const string Name = "data folder"; }

/// <summary>A fresh temp data folder for the life of one test class instance.</summary>
public sealed class TempDataDir : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "zalmevel-test-" + Guid.NewGuid().ToString("N")[..8]);
    public TempDataDir() { Directory.CreateDirectory(Dir); AgentPaths.OverrideBaseDir = Dir; }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
}
