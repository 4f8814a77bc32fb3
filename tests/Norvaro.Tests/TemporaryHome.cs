namespace Norvaro.Tests;

/// <summary>
/// Points HOME (Documents) and XDG_DATA_HOME (LocalApplicationData) at a new temporary folder, and
/// puts them back on Dispose. Tests that use it belong to the Environment collection.
/// </summary>
public sealed class TemporaryHome : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "NORVARO_SERVER_URL"];
    private readonly Dictionary<string, string?> _saved = Variables.ToDictionary(
        name => name, Environment.GetEnvironmentVariable);

    public TemporaryHome()
    {
        Path = Directory.CreateTempSubdirectory("norvaro-home-").FullName;
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "Documents"));
        Directory.CreateDirectory(System.IO.Path.Combine(Path, "data"));
        Environment.SetEnvironmentVariable("HOME", Path);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Path, "data"));
        Environment.SetEnvironmentVariable("NORVARO_SERVER_URL", null);
    }

    public string Path { get; }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Path, recursive: true);
    }
}

[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
