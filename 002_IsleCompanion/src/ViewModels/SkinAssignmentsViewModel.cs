/*
 * Loads Admin skins and the admins who can receive them, then lets the user assign a selected skin
 * to a selected admin or clear its current assignment. Both lists load in parallel and are
 * replaced wholesale on each successful load. Every assign or clear finishes by reloading, so the
 * lists show the server's updated state. The busy flag and the two selections feed the command
 * enablement checks through a shared notification helper.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using IsleCompanion.Services;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

public sealed class SkinAssignmentsViewModel : ViewModelBase
{
    private readonly EvolutionApiService _api;
    private bool _busy;
    private string _status = "Refresh to load Admin skin assignments.";
    private OwnerAdminSkinRecord? _skin;
    private SkinAdminAssignee? _admin;
    public ObservableCollection<OwnerAdminSkinRecord> Skins { get; } = [];
    public ObservableCollection<SkinAdminAssignee> Admins { get; } = [];
    /// <summary>
    /// Only a real change triggers Changed, so all three commands re-check and disable while a
    /// request runs.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (SetProperty(ref _busy, value)) Changed(); } }
    public string Status { get => _status; private set => SetProperty(ref _status, value); }
    public OwnerAdminSkinRecord? SelectedSkin { get => _skin; set { if (SetProperty(ref _skin, value)) Changed(); } }
    public SkinAdminAssignee? SelectedAdmin { get => _admin; set { if (SetProperty(ref _admin, value)) Changed(); } }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand AssignCommand { get; }
    public IAsyncRelayCommand ClearCommand { get; }

    public SkinAssignmentsViewModel(EvolutionApiService api)
    {
        _api = api;
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        AssignCommand = new AsyncRelayCommand(() => SaveAsync(false), () => !IsBusy && SelectedSkin is not null && SelectedAdmin is not null);
        // Clearing needs only a skin that already has an assigned admin Steam ID; the admin
        // selection is ignored.
        ClearCommand = new AsyncRelayCommand(() => SaveAsync(true), () => !IsBusy && !string.IsNullOrEmpty(SelectedSkin?.AssignedAdminSteamId));
    }

    private void Changed()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        AssignCommand.NotifyCanExecuteChanged();
        ClearCommand.NotifyCanExecuteChanged();
    }

    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            var skinsTask = _api.GetOwnerAdminSkinsAsync();
            var adminsTask = _api.GetSkinAdminAssigneesAsync();
            // Both requests run at once, and the later awaits only read results that are already
            // complete.
            await Task.WhenAll(skinsTask, adminsTask);
            var skins = await skinsTask;
            var admins = await adminsTask;
            // On a failed load the current lists and selections stay as they were, and finally
            // still clears the busy flag.
            if (!skins.Succeeded || skins.Value is null) { Status = skins.Error; return; }
            if (!admins.Succeeded || admins.Value is null) { Status = admins.Error; return; }
            // Selections are cleared before their collections, so neither points at an item that
            // is no longer listed.
            SelectedSkin = null; Skins.Clear();
            foreach (var item in skins.Value.OrderBy(x => x.Skin.Name)) Skins.Add(item);
            SelectedAdmin = null; Admins.Clear();
            foreach (var item in admins.Value.OrderBy(x => x.Username)) Admins.Add(item);
            Status = "Choose an Admin skin and the admin who may distribute it.";
        }
        finally { IsBusy = false; }
    }

    private async Task SaveAsync(bool clear)
    {
        var skin = SelectedSkin;
        if (skin is null) return;
        var admin = SelectedAdmin;
        // Assign needs both selections, while clear needs only the skin.
        if (!clear && admin is null) return;
        IsBusy = true;
        string message;
        try
        {
            var result = clear
                ? await _api.ClearOwnerAdminSkinAsync(skin.Skin.ItemId)
                : await _api.AssignOwnerAdminSkinAsync(skin.Skin.ItemId, admin!.SteamId);
            // Returning here still runs finally but skips the reload, so the error stays in
            // Status.
            if (!result.Succeeded) { Status = result.Error; return; }
            message = clear ? "Assignment cleared." : $"{skin.Skin.Name} assigned to {admin!.Username}.";
        }
        finally { IsBusy = false; }
        // The busy flag is already false here, so LoadAsync can set it again; once it returns, the
        // success message replaces whatever status the reload left.
        await LoadAsync();
        Status = message;
    }
}
