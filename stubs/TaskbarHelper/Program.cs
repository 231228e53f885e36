// Stand-in for TranslucentTB, the outside taskbar helper program that ClearDesk starts from its taskbar/
// folder and checks against the sha256 manifest the build embeds. It does no taskbar work: it only runs
// until it is stopped, so that ClearDesk's start, integrity check, stop and repair paths have a real
// process and real files to work on.
using System.Threading;

internal static class Program
{
    private static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
