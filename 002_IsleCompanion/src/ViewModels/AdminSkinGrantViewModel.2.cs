using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evolution.Shared;
using Evolution.Shared.Skins;

namespace IsleCompanion.ViewModels;

/// <summary>
/// Admin-only panel: search any username, pick a catalog skin, and permanently grant it to that account.
/// </summary>
public partial class AdminSkinGrantViewModel : ViewModelBase
{
    [ObservableProperty] private string? statusMessage;
    [ObservableProperty] private string? skinSearchText;
    [ObservableProperty] private string? recipientSearchText;
    [ObservableProperty] private SkinCatalogEntry? selectedSkin;
    [ObservableProperty] private AdminEvoCoinAccount? selectedRecipient;
    private bool isStreamerSelected;
    [ObservableProperty] private int codeQuantity = 1;
    [ObservableProperty] private string? generatedCode;
    private string removeButtonText = EvolutionStrings.SkinAdminActionClearAccessCta;

    public ObservableCollection<SkinCatalogEntry> Skins { get; } = [];
    public ObservableCollection<AdminEvoCoinAccount> Recipients { get; } = [];
    public bool HasGeneratedCode => !string.IsNullOrEmpty(GeneratedCode);

    public bool IsStreamerSelected => isStreamerSelected;

    public string RemoveButtonText
    {
        get => removeButtonText;
        private set => SetProperty(ref removeButtonText, value);
    }

    /// <summary>Tints the Remove button with the selected skin's rarity (falls back to neutral).</summary>
    public IBrush? SelectedRarityBrush =>
        SelectedSkin is not null
        && SkinCatalogController.Instance.RarityBrushes.TryGetValue(SelectedSkin.Rarity, out var brush)
            ? brush
            : SkinCatalogController.Instance.RarityBrushes.GetValueOrDefault(EvolutionStrings.RarityCommon);

    public AdminSkinGrantViewModel()
    {
        SkinCatalogController.Instance.ApplyRarityTheme(Application.Current?.ActualThemeVariant);
    }

    partial void OnSelectedSkinChanged(SkinCatalogEntry? value)
    {
        if (value is not null)
            SkinSearchText = value.Name;
        RemoveGrantCommand.NotifyCanExecuteChanged();
        SetAccessCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(SelectedRarityBrush));
    }

    partial void OnGeneratedCodeChanged(string? value) => OnPropertyChanged(nameof(HasGeneratedCode));

    /// <summary>
    /// Any new recipient resets the remove button label.
    /// </summary>
    partial void OnSelectedRecipientChanged(AdminEvoCoinAccount? value)
    {
        RemoveButtonText = EvolutionStrings.SkinAdminActionRemove;
        RemoveGrantCommand.NotifyCanExecuteChanged();
        SetAccessCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Sets the streamer choice and refreshes the commands that depend on it.</summary>
    public void SetStreamerSelection(bool value)
    {
        // Stored outside the generated properties, so the change and the command states are raised
        // by hand.
        isStreamerSelected = value;
        OnPropertyChanged(nameof(IsStreamerSelected));
        if (value)
        {
            RecipientSearchText = EvolutionStrings.SkinsStreamerOption;
            SelectedRecipient = null;
        }

        RemoveGrantCommand.NotifyCanExecuteChanged();
        SetAccessCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Runs first on every refresh, before the catalog is loaded.
        await ShopCatalogAdminController.Instance.PromoteAsync();

        var cat = await SkinCatalogController.Instance.EnsureLoadedAsync();
        // The thumbnail is downloaded only when a catalog is present.
        byte[]? thumbBytes = cat is null ? null : await BlackMarketGee.DownloadAsync(BlackMarketGee.Thumbnail);

        Skins.Clear();
        if (cat is not null)
        {
            foreach (var entry in SkinCatalogController.Instance.CreateDisplayEntries(cat, thumbBytes))
                Skins.Add(entry);
        }

        await LoadRecipientsAsync();
        StatusMessage = EvolutionStrings.SkinsCatalogCount(Skins.Count);
    }

    private async Task LoadRecipientsAsync(string? query = null)
    {
        var (ok, rows, detail) = await EvoCoinAdminController.GetAccountsAsync();
        if (!ok)
        {
            StatusMessage = EvoCoinAdminController.Describe(EvolutionStrings.EvocoinErrorLoad, detail);
            return;
        }

        rows ??= [];
        Recipients.Clear();
        foreach (var row in rows.OrderBy(r => r.Username))
            Recipients.Add(row);

        // An explicit query wins over the search box text.
        var text = (query ?? RecipientSearchText ?? "").Trim();
        // Auto-selects only on an exact, case-insensitive username match; no match sets the
        // recipient to null and the streamer choice is cleared either way.
        if (SelectedRecipient is null && text.Length > 0)
        {
            var match = Recipients.FirstOrDefault(r => r.Username.Equals(text, System.StringComparison.OrdinalIgnoreCase));
            SelectedRecipient = match;
            SetStreamerSelection(false);
        }

        StatusMessage = EvolutionStrings.SkinsCatalogAndElquisCount(Skins.Count, Recipients.Count);
    }

    /// <summary>
    /// True for any rarity outside the Common and Shimmer sets.
    /// </summary>
    private static bool HasRange(SkinCatalogEntry skin) =>
        !EvoCoinConstants.CommonRarities.Contains(skin.Rarity)
        && !EvoCoinConstants.ShimmerRarities.Contains(skin.Rarity);

    /// <summary>
    /// Typed-name lookup only matches skins outside Common and Shimmer, so those skins must be
    /// picked from the list.
    /// </summary>
    private string? TypedSkinOid() =>
        Skins.FirstOrDefault(s => HasRange(s) &&
            string.Equals(s.Name, SkinSearchText, StringComparison.OrdinalIgnoreCase))?.Oid;

    private string? SkinNameById(string? id) =>
        id is null ? null : Skins.FirstOrDefault(s => s.Oid.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name;

    [RelayCommand(CanExecute = nameof(IsDistributionTargetSelected))]
    private async Task GrantAsync()
    {
        // A picked skin wins; otherwise the typed name is resolved by its OID.
        var skin = SelectedSkin ?? (TypedSkinOid() is { } oid ? Skins.FirstOrDefault(s => s.Oid == oid) : null);
        // The streamer option sends its display string as the username.
        var username = IsStreamerSelected ? EvolutionStrings.SkinsStreamerOption : SelectedRecipient?.Username;
        if (skin is null || string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = EvolutionStrings.SkinsPickSkinAndRecipient;
            return;
        }

        var (ok, grants, detail, _) = await EvoCoinAdminController.GrantSkinAsync(username, skin.Oid);
        if (!ok || grants is null)
        {
            StatusMessage = EvoCoinAdminController.Describe(EvolutionStrings.SkinsErrorGrantFailed, detail);
            return;
        }

        if (IsStreamerSelected)
        {
            StatusMessage = $"Global grant set ({grants.Count} total). Only those granted globally can see or use “{skin.Name}”.";
            return;
        }

        // With no selected account, a placeholder holding only the username receives the returned
        // grants.
        SelectedRecipient ??= new AdminEvoCoinAccount { Username = username };
        // The server's list replaces the local one so later access checks see the current grants.
        SelectedRecipient.ClaimableSkins = grants.ToList();
        StatusMessage = EvolutionStrings.SkinsGrantedTo(username, skin.Name, grants.Count);
    }

    private bool IsDistributionTargetSelected() => IsStreamerSelected || SelectedRecipient is not null;

    private bool CanRevoke() => IsDistributionTargetSelected() && SelectedSkin is not null;

    [RelayCommand(CanExecute = nameof(CanRevoke))]
    private async Task RemoveGrantAsync()
    {
        var skin = SelectedSkin ?? (TypedSkinOid() is { } oid ? Skins.FirstOrDefault(s => s.Oid == oid) : null);
        var username = IsStreamerSelected ? EvolutionStrings.SkinsStreamerOption : SelectedRecipient?.Username;
        if (skin is null || string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = EvolutionStrings.SkinsPickSkinAndRecipient;
            return;
        }

        var (ok, grants, detail, accessHadYou) = await EvoCoinAdminController.RevokeSkinAsync(username, skin.Oid);
        if (!ok || grants is null)
        {
            StatusMessage = EvoCoinAdminController.Describe(EvolutionStrings.SkinsErrorRevokeFailed, detail);
            return;
        }

        if (IsStreamerSelected)
        {
            StatusMessage = string.IsNullOrEmpty(accessHadYou)
                ? EvolutionStrings.SkinsGlobalAccessCleared(skin.Name, grants.Count)
                : EvolutionStrings.SkinsGlobalAccessCleared(skin.Name, grants.Count) + $" {accessHadYou}";
            return;
        }

        SelectedRecipient ??= new AdminEvoCoinAccount { Username = username };
        SelectedRecipient.ClaimableSkins = grants.ToList();
        StatusMessage = string.IsNullOrEmpty(accessHadYou)
            ? EvolutionStrings.SkinsAccessCleared(username, skin.Name, grants.Count)
            : EvolutionStrings.SkinsAccessCleared(username, skin.Name, grants.Count) + $" {accessHadYou}";
    }

    [RelayCommand(CanExecute = nameof(CanSetAccess))]
    private async Task SetAccessAsync()
    {
        var skin = SelectedSkin ?? (TypedSkinOid() is { } oid ? Skins.FirstOrDefault(s => s.Oid == oid) : null);
        var username = IsStreamerSelected ? EvolutionStrings.SkinsStreamerOption : SelectedRecipient?.Username;
        if (skin is null || string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = EvolutionStrings.SkinsPickSkinAndRecipient;
            return;
        }

        // Common/Shimmer only: grant, or remove from that set.
        await SetSkinAccessAsync(username, skin);
    }

    [RelayCommand]
    private async Task GenerateCodeAsync()
    {
        var skin = SelectedSkin ?? (TypedSkinOid() is { } oid ? Skins.FirstOrDefault(s => s.Oid == oid) : null);
        var username = IsStreamerSelected ? EvolutionStrings.SkinsStreamerOption : SelectedRecipient?.Username;
        if (skin is null || string.IsNullOrWhiteSpace(username))
        {
            StatusMessage = EvolutionStrings.SkinsPickSkinCodeRecipient;
            return;
        }

        // The skin's OID is already the ShopCatalog id (menu skins are "Shop_<n>"), and the
        // unavailable tag is the skin's own not-for-sale entry in the local ShopCatalog.
        var result = await ShopCatalogAdminController.Instance.GenerateAsync(username, skin.Oid, CodeQuantity);

        // Cleared before checking the result so a failure never leaves an earlier code on screen.
        GeneratedCode = null;
        if (result is not null && result.Success && !string.IsNullOrEmpty(result.Code))
        {
            // Splits the code after four characters, e.g. "ABCD1234" becomes "ISLE-ABCD-1234"; a
            // code shorter than four characters would throw here.
            GeneratedCode = $"ISLE-{result.Code!.Substring(0, 4)}-{result.Code.Substring(4)}";
            StatusMessage = EvolutionStrings.SkinsCodeGenerated(CodeQuantity, GeneratedCode, skin.Name, username, result.Expires);
            SkinsCatalogSyncGee.Note(EvolutionStrings.SkinsSoldCodeNoteFormat(skin.Name));
        }
        else
        {
            StatusMessage = result?.Message ?? EvolutionStrings.SkinsCodeGenerateFailedCode;
        }
    }

    /// <summary>
    /// Matches either the OID or the skin's display name, ignoring case, in both the claimable list
    /// and the last-revoked list.
    /// </summary>
    private bool IsGrantedToSelected(string skinOid)
    {
        if (SelectedRecipient is null || string.IsNullOrEmpty(skinOid))
            return false;
        var name = SkinNameById(skinOid);
        return (SelectedRecipient.ClaimableSkins?.Any(id =>
                   id.Equals(skinOid, StringComparison.OrdinalIgnoreCase) ||
                   (name is not null && name.Equals(id, StringComparison.OrdinalIgnoreCase)))
               ?? false)
               || (SelectedRecipient.LastRevokedSkins?.Any(id =>
                   id.Equals(skinOid, StringComparison.OrdinalIgnoreCase) ||
                   (name is not null && name.Equals(id, StringComparison.OrdinalIgnoreCase)))
               ?? false);
    }

    /// <summary>
    /// Add/remove for a Common or Shimmer skin.
    /// The SelectedRecipient is updated from the server's response so the button reflects the change.
    /// </summary>
    private async Task<bool> SetSkinAccessAsync(string username, SkinCatalogEntry skin)
    {
        // Toggle: a skin already granted or recently revoked for this account is revoked,
        // otherwise it is granted.
        var removing = IsGrantedToSelected(skin.Oid);

        var (ok, grants, detail, accessHadYou) = removing
            ? await EvoCoinAdminController.RevokeSkinAsync(username, skin.Oid)
            : await EvoCoinAdminController.GrantSkinAsync(username, skin.Oid, useCommon: true);
        if (!ok || grants is null)
        {
            StatusMessage = EvoCoinAdminController.Describe(
                removing ? Evolution.Shared.EvolutionStrings.SkinsErrorRevokeFailed : Evolution.Shared.EvolutionStrings.SkinsErrorGrantFailed,
                detail);
            return false;
        }

        SelectedRecipient ??= new AdminEvoCoinAccount { Username = username };
        SelectedRecipient.ClaimableSkins = grants.ToList();
        StatusMessage = removing
            ? Evolution.Shared.EvolutionStrings.SkinsAccessCleared(username, skin.Name, grants.Count)
            : Evolution.Shared.EvolutionStrings.SkinsGrantedTo(username, skin.Name, grants.Count);
        return true;
    }

    /// <summary>
    /// The access toggle is available only for a single selected account
    /// (not the streamer option) and a Common or Shimmer skin.
    /// </summary>
    public bool CanSetAccess()
    {
        // The streamer option never gets the access toggle.
        if (IsStreamerSelected || SelectedRecipient is null)
            return false;

        var skin = SelectedSkin;
        if (skin is null && TypedSkinOid() is { } oid)
            skin = Skins.FirstOrDefault(s => s.Oid == oid);
        if (skin is null)
            return false;

        // The reverse of HasRange: only Common or Shimmer skins qualify.
        return EvoCoinConstants.CommonRarities.Contains(skin.Rarity) ||
               EvoCoinConstants.ShimmerRarities.Contains(skin.Rarity);
    }
}
