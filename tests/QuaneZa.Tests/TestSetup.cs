using System.Runtime.CompilerServices;
using QuaneZa.Data;

namespace QuaneZa.Tests;

/// <summary>
/// Points the program's data at a temp folder before any test touches a static service, since
/// static services capture DatabaseService.Instance on first use.
/// </summary>
internal static class TestSetup
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "quaneza-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        // LocalApplicationData resolves to "" unless its folder exists.
        Directory.CreateDirectory(Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        DatabaseService.OverrideInstance(new DatabaseService(Path.Combine(Root, "Data")));
        DatabaseService.Instance.Initialize();
    }
}
