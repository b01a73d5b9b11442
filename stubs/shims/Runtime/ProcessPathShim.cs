// Stand-in for Environment.ProcessPath on net48. Polyfill's answers the process's main module, which
// under Mono is the mono runtime rather than BrinoRen.exe; the program starts itself by this path
// (setup, dismiss, restart as administrator, the service's agent and binPath), so here it is the
// program's own .exe, which Windows and Mono both start by itself. Declared in the program's
// namespace so that its callers find it before Polyfill's. A domain with no entry assembly (a host that
// loads the program, such as the test runner's) gets the process's main module, as .NET answers.
using System.Diagnostics;
using System.Reflection;

namespace BrinoRen;

internal static class ProcessPathShim
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } path ? path : Process.GetCurrentProcess().MainModule?.FileName;
    }
}
