using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IsleCompanion.ViewModels;

public partial class AdminControlViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty]
    private bool canControlServer;

    private int defaultTabIndex;

    public int DefaultTabIndex
    {
        get => defaultTabIndex;
        private set => SetProperty(ref defaultTabIndex, value);
    }

    private bool canManageAllSkins;

    public bool CanManageAllSkins
    {
        get => canManageAllSkins;
        private set => SetProperty(ref canManageAllSkins, value);
    }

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

    public string DefaultTabName => DefaultTabGee.Load();
    /// <summary>
    /// Index zero gives an empty argument rather than "0".
    /// </summary>
    public string DefaultTabChosenArg => DefaultTabIndex != 0 ? $"{DefaultTabIndex}" : "";

    [ObservableProperty]
    private int populationTintA;

    [ObservableProperty]
    private int populationTintB;

    [ObservableProperty]
    private bool refreshing;

    public OwnerServerViewModel Server { get; } = new();

    /// <summary>Evolution coin gifting and balances (admins only).</summary>
    public AdminEvoCoinsViewModel EvoCoins { get; } = new();

    public SkinCatalogEditorViewModel CatalogEditor { get; } = new();

    public AdminSkinGrantViewModel SkinDistribution { get; } = new();

    public SkinVaultViewModel SkinVault { get; } = new();

    public SkinAssignmentsViewModel SkinAssignments { get; } = new();

    /// <summary>Seasonal mailbox decorations (admins only).</summary>
    public SeasonalDecorationsViewModel SeasonalDecorations { get; } = new();

    [ObservableProperty]
    private bool showPopulationSplit;

    [RelayCommand(AllowConcurrentExecutions = false)]
    public async Task RefreshAccessAsync()
    {
        try
        {
            // The query runs on the thread pool so the UI thread is not blocked while access is
            // resolved.
            var (isAdmin, isMod, skins) = await Task.Run(ArdcDaib.QueryFull);
            CanControlServer = isAdmin;
            CanManageAllSkins = skins;
            CanGrantAccess = isAdmin || isMod;
            DefaultTabIndex = DefaultTabGee.ResolveStartupTab(isAdmin, skins);
        }
        finally
        {
            AccessCheckCompleted = true;
        }

        // Coin balances load only for admins or mods, after the access flags are final.
        if (CanControlServer || CanGrantAccess)
            await EvoCoins.RefreshCommand.ExecuteAsync(null);
    }

    public void Dispose()
    {
    }
}
