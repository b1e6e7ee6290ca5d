/*
 * Reports whether the game client appears to be running by looking up processes under several
 * possible names.
 */
using System.Diagnostics;

namespace IsleCompanion.Services;

public sealed class GameDetectionService
{
    private static readonly string[] PossibleProcessNames =
    [
        "TheIsleClient-Win64-Shipping",
        "TheIsle",
        "TheIsleClient"
    ];

    public bool IsGameRunning()
    {
        foreach (var processName in PossibleProcessNames)
        {
            var matches = Process.GetProcessesByName(processName);

            try
            {
                // Names are tried in order, and the first with any match returns true; the finally
                // still disposes every Process object from that lookup.
                if (matches.Length > 0)
                {
                    return true;
                }
            }
            finally
            {
                foreach (var match in matches)
                {
                    match.Dispose();
                }
            }
        }

        return false;
    }
}
