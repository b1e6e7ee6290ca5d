/*
 * Holds the fixed display text used for the product name, window title, login heading lines and
 * welcome greeting, as compile-time string constants.
 */
namespace IsleCompanion.Configuration;

public static class ApplicationInfo
{
    public const string ProductName = "Evolution Companion";
    public const string WindowTitle = "Evolution Companion";
    public const string LoginHeading = "EVOLUTION";
    public const string LoginSubheading = "COMPANION";
    public const string WelcomeMessage = "Welcome to the Evolution Companion.";
}
