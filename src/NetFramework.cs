// What newer targets generate or ship and net48 lacks.
namespace System.Runtime.CompilerServices { internal static class IsExternalInit { } }

internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
