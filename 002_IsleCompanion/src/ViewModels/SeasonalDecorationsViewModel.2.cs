using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

public partial class SeasonalDecorationsViewModel : ViewModelBase
{
    [ObservableProperty] private string? selectedSeason;
    [ObservableProperty] private string status = "";

    /// <summary>
    /// Default is left out of the choices, so an admin must pick a real season.
    /// </summary>
    public IReadOnlyList<string> Seasons { get; } =
        Enum.GetNames<SeasonName>()
            .Where(name => name != nameof(SeasonName.Default))
            .ToArray();

    [RelayCommand]
    private async Task RefreshAsync()
    {
        var snap = await SkinCatalogController.Instance.LoadSeasonalDecorationsAsync();
        if (snap is null)
        {
            Status = Evolution.Shared.EvolutionStrings.SkinsErrorCouldNotLoadZkim;
            return;
        }

        // A null season on the server shows as Default, which is not in Seasons.
        SelectedSeason = snap.Season?.ToString() ?? SeasonName.Default.ToString();
        Status = "";
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Default and unparseable text are both refused here, so the Default status branch below
        // is never reached from this method.
        if (!Enum.TryParse(SelectedSeason, ignoreCase: true, out SeasonName season) ||
            season == SeasonName.Default)
        {
            Status = Evolution.Shared.EvolutionStrings.AdminSeasonSelectOne;
            return;
        }

        var snap = await SkinCatalogController.Instance.SetSeasonalDecorationsAsync(season);
        if (snap is null)
        {
            Status = Evolution.Shared.EvolutionStrings.SkinsErrorCouldNotLoadZkim;
            return;
        }

        Status = season == SeasonName.Default
            ? Evolution.Shared.EvolutionStrings.AdminSeasonStatusDefault
            : string.Format(Evolution.Shared.EvolutionStrings.AdminSeasonStatusActiveFormat, season);
    }
}
