using System.Runtime.CompilerServices;

namespace RttyStation.Core.Tests;

/// <summary>
/// Points the program's data folder (the user's application-data folder) at a fresh temporary
/// folder before any test runs, so no test reads or writes the real one.
/// </summary>
internal static class TestDataFolder
{
    [ModuleInitializer]
    internal static void Redirect() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("rttystation-data").FullName);
}

/// <summary>
/// Decoder tests keep every pool thread busy while the network tests wait on socket completions
/// under the code's own deadlines (N3FJP's 1.5 s connect); a larger pool floor keeps those
/// completions from queueing behind them.
/// </summary>
internal static class TestThreadPool
{
    [ModuleInitializer]
    internal static void Widen() => ThreadPool.SetMinThreads(Math.Max(32, Environment.ProcessorCount * 4), 32);
}

/// <summary>Tests that write the data folder run one at a time.</summary>
[CollectionDefinition("DataFolder", DisableParallelization = true)]
public sealed class DataFolderCollection;
