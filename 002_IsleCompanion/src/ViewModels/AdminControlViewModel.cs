using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Models;
using IsleCompanion.Services;
using System.Threading.Tasks;

namespace IsleCompanion.ViewModels;

public sealed class AdminControlViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    private bool _canControlServer;

    public SeasonalDecorationsViewModel SeasonalDecorations { get; }
    public SkinAssignmentsViewModel SkinAssignments { get; }
    /// <summary>
    /// Opens tab 0 for full skin managers and tab 2 otherwise. It follows CanManageAllSkins, so it
    /// is re-raised together with it.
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
        private set => SetProperty(ref _canControlServer, value);
    }

    public OwnerServerViewModel Server { get; }
    public IAsyncRelayCommand RefreshAccessCommand { get; }

    /// <summary>
    /// Reading the access from the API comes first. Raising the notifications afterwards makes
    /// bindings re-read the flags the service may have updated.
    /// </summary>
    public async Task RefreshAccessAsync()
    {
        CanControlServer = await _api.GetServerControlAccessAsync();
        // These properties read straight from the service and have no setter of their own, so
        // nothing else tells the view that they changed.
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

        // With the selector hidden, this editor stays fixed to the Admin scope.
        CatalogEditor = new SkinCatalogEditorViewModel(apiService, SkinCatalogEditorScope.Admin, showScopeSelector: false);

        EvoCoins = new AdminEvoCoinsViewModel(apiService);
        SkinDistribution = new AdminSkinGrantViewModel(apiService);
        SkinVault = new SkinVaultViewModel(apiService);
    }
}
