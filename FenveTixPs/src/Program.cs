/*
 * Passes command-line arguments to the PowerShell console host and returns its exit code.
 */
using Microsoft.PowerShell;

namespace FenveTix.Ps;

internal static class Program
{
    private static int Main(string[] args)
    {
        return UnmanagedPSEntry.Start(args, args.Length);
    }
}
