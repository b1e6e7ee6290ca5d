using System.Diagnostics;

namespace IsleCompanion.Services;

/// <summary>
/// Starts the Steam sign-in in the system browser. The backend sends the browser back to an
/// evolutioncompanion:// link with a one-time code, which reaches the app as a launch argument.
/// </summary>
public sealed class SteamAuthenticationService(Uri backendAddress)
{
    /// <summary>
    /// The shell opens the link (the default browser; xdg-open on Linux). When no browser can be
    /// opened nothing happens, and the login window stays as it is.
    /// </summary>
    public void StartLogin()
    {
        try
        {
            using var browser = Process.Start(new ProcessStartInfo(new Uri(backendAddress, "api/auth/steam/login").AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            Console.WriteLine("Steam sign-in could not open a browser: " + exception.Message);
        }
    }
}
