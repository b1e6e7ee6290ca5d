using Evolution.Shared.Skins;

namespace IsleCompanion.Services;

/// <summary>
/// Applies the account's saved app theme at start, once the server confirms the account still
/// owns it; otherwise the default theme stays.
/// </summary>
public static class AppThemeSelection
{
    public static async Task RestoreAsync(EvolutionApiService api, AuthSession session, AppThemePreferences? preferences = null)
    {
        var account = session.SteamId;
        if (string.IsNullOrWhiteSpace(account) || (preferences ?? new AppThemePreferences(null)).Load(account) is not { } themeId)
        {
            return;
        }

        var result = await api.GetAppThemesAsync();
        // The account may change while the request is awaiting; its theme is then not applied.
        if (session.SteamId == account && AppThemeCatalog.CanAccess(themeId, account)
            && result.Succeeded && result.Value?.Themes.Any(theme => theme.Id == themeId && theme.Owned) == true)
        {
            AppAccentPreview.Apply(themeId);
        }
    }
}
