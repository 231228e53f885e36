/*
 * Holds the release version and its four-part form, which the assembly version attributes use.
 */
using System.Reflection;

[assembly: AssemblyVersion(ClearDesk.BuildInfo.Version4)]
[assembly: AssemblyFileVersion(ClearDesk.BuildInfo.Version4)]

namespace ClearDesk;

internal static class BuildInfo {
    internal const string Version = "2.2.9";
    internal const string Version4 = "2.2.9.0";
}
