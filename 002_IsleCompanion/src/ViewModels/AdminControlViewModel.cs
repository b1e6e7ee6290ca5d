/*
 * Gathers the admin screen's child view models, each built in the constructor around the one
 * shared EvolutionApiService, and exposes the access flags that decide what the screen shows.
 * RefreshAccessAsync, run directly or through RefreshAccessCommand, asks the service whether
 * server control is allowed, marks the access check done, then raises change notices for
 * properties that read the service's current values. The opening tab is derived from the all-skins
 * permission.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Models;
using IsleCompanion.Services;
using System.Threading.Tasks;

namespace IsleCompanion.ViewModels;

public sealed partial class AdminControlViewModel : ViewModelBase, IDisposable
{
    private readonly EvolutionApiService _api;
    private bool _canControlServer;

    public SeasonalDecorationsViewModel SeasonalDecorations { get; }
    public SkinAssignmentsViewModel SkinAssignments { get; }
    /// <summary>
    /// Recomputed on every read, so bindings refetch it only when RefreshAccessAsync raises its
    /// change notice.
    /// </summary>
    public int DefaultTabIndex => CanManageAllSkins ? 0 : 2;
    public bool CanManageAllSkins => _api.CanManageAllSkins;
    public bool CanManageStreamerSkins => _api.CanManageStreamerSkins;
    public SkinCatalogEditorViewModel StreamerCatalog { get; }
    public SkinCatalogEditorViewModel CatalogEditor { get; }
    public AdminEvoCoinsViewModel EvoCoins { get; }
    public AdminSkinGrantViewModel SkinDistribution { get; }
    public SkinVaultViewModel SkinVault { get; }

    public bool CanControlServer
    {
        get => _canControlServer;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        private set => SetProperty(ref _canControlServer, value);
    }

    public OwnerServerViewModel Server { get; }
    public IAsyncRelayCommand RefreshAccessCommand { get; }

    /// <summary>UI stacks show this while access is being confirmed, so an admin never flickers and a non-admin never peeks.</summary>
    [ObservableProperty]
    private bool accessCheckCompleted;

    [ObservableProperty]
    private string toggleOwnerKey = "";

    [ObservableProperty]
    private string toggleOwnerLabel = "";

    [ObservableProperty]
    private bool includeGrantedAccess;

    [ObservableProperty]
    private bool canGrantAccess;

    /// <summary>
    /// Yields an empty string for tab 0 and the index as text otherwise, e.g. "2" when
    /// CanManageAllSkins is false.
    /// </summary>
    public string DefaultTabChosenArg => DefaultTabIndex != 0 ? $"{DefaultTabIndex}" : "";

    [ObservableProperty]
    private int populationTintA;

    [ObservableProperty]
    private int populationTintB;

    [ObservableProperty]
    private bool refreshing;

    [ObservableProperty]
    private bool showPopulationSplit;

    public async Task RefreshAccessAsync()
    {
        try
        {
            // If this call throws, the finally block still marks the check complete, but the
            // exception propagates and the notices below are skipped.
            CanControlServer = await _api.GetServerControlAccessAsync();
        }
        finally
        {
            AccessCheckCompleted = true;
        }
        // These properties have no setters of their own, so bindings see changed service values
        // only through these explicit notices.
        OnPropertyChanged(nameof(CanManageStreamerSkins));
        OnPropertyChanged(nameof(CanManageAllSkins));
        OnPropertyChanged(nameof(DefaultTabIndex));
    }

    public AdminControlViewModel(EvolutionApiService apiService)
    {
        _api = apiService;

        Server = new OwnerServerViewModel(apiService);

        RefreshAccessCommand = new AsyncRelayCommand(RefreshAccessAsync);
        SeasonalDecorations = new SeasonalDecorationsViewModel(apiService);
        SkinAssignments = new SkinAssignmentsViewModel(apiService);

        // This editor stays fixed to the Admin scope.
        CatalogEditor = new SkinCatalogEditorViewModel(apiService, SkinCatalogEditorScope.Admin);
        // A second editor over the same service, scoped to StreamerManaged rather than Admin.
        StreamerCatalog = new SkinCatalogEditorViewModel(apiService, SkinCatalogEditorScope.StreamerManaged);

        EvoCoins = new AdminEvoCoinsViewModel(apiService);
        SkinDistribution = new AdminSkinGrantViewModel(apiService);
        SkinVault = new SkinVaultViewModel(apiService);
    }

    public void Dispose()
    {
    }
}
