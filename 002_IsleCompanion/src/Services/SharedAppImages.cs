using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace IsleCompanion.Services;

/// <summary>
/// Large images that several windows show, loaded once on first use and shared. The map is
/// 1920 x 1923 px, aligned to the GatewayMapConverter constants.
/// </summary>
public static class SharedAppImages
{
    private static Bitmap? _gatewayMap;
    private static Bitmap? _halloweenShellWeb;

    public static Bitmap GatewayMap => _gatewayMap ??= Load("Maps/GatewayMap.png");

    public static Bitmap HalloweenShellWeb => _halloweenShellWeb ??= Load("Seasonal/Halloween/ShellWeb.png");

    private static Bitmap Load(string path) => new(AssetLoader.Open(new Uri($"avares://IsleCompanion/Assets/{path}")));
}
