using System.Runtime.CompilerServices;

namespace PosDesk.Tests;

/// <summary>Points the user's profile folders at a fresh temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseTempProfile()
    {
        var root = Directory.CreateTempSubdirectory("posdesk-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }
}
