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

/// <summary>Tests that write the data folder run one at a time.</summary>
[CollectionDefinition("DataFolder", DisableParallelization = true)]
public sealed class DataFolderCollection;
