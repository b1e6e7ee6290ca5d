// Stand-in for the Evolution Companion backend: the skin catalog, store, collection, equip, redeem codes, refunds,
// accents, app themes, the staff skin catalog and distribution, and the owner's admin-skin assignments.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Evolution.Shared.Auth;
using Evolution.Shared.Market;
using Evolution.Shared.Skins;

namespace EvolutionApi;

public sealed partial class StandInState
{
    /// <summary>
    /// Everything about skins (seed key "skins").
    /// </summary>
    public SkinStore Skins { get; set; } = new();
}

public sealed class SkinStore
{
    public static readonly TimeSpan RefundWindow = TimeSpan.FromHours(6);
    public static readonly string[] AccentChannels = ["teeth", "claws", "mouth"];

    public List<AdminSkinCatalogEntry> Catalog { get; set; } = [];
    /// <summary>Owned skin ids by Steam id.</summary>
    public Dictionary<string, List<string>> Owned { get; set; } = [];
    public Dictionary<string, string> Equipped { get; set; } = [];
    /// <summary>Redemption codes: code → the skin it gives and who used it.</summary>
    public Dictionary<string, SkinCode> Codes { get; set; } = [];
    /// <summary>Admin skin id → the admin who may distribute it.</summary>
    public Dictionary<string, string> AdminSkinAssignees { get; set; } = [];
    public Dictionary<string, AccentState> Accents { get; set; } = [];
    /// <summary>Bought app themes by Steam id ("orange" is free for everyone).</summary>
    public Dictionary<string, List<string>> AppThemes { get; set; } = [];
    public List<SkinPurchase> Purchases { get; set; } = [];
    /// <summary>The last live preview each staff member applied to their dinosaur in game.</summary>
    public Dictionary<string, string[]> Previews { get; set; } = [];

    public AdminSkinCatalogEntry? Find(string itemId) =>
        Catalog.FirstOrDefault(entry => string.Equals(entry.Skin.ItemId, itemId, StringComparison.OrdinalIgnoreCase));

    public List<string> OwnedBy(string steamId) => Owned.TryGetValue(steamId, out var owned) ? owned : Owned[steamId] = [];

    public bool Owns(string steamId, string itemId) => OwnedBy(steamId).Contains(itemId, StringComparer.OrdinalIgnoreCase);

    /// <summary>Takes a skin out of a collection, unequipping it.</summary>
    public void Remove(string steamId, string itemId)
    {
        OwnedBy(steamId).RemoveAll(id => string.Equals(id, itemId, StringComparison.OrdinalIgnoreCase));
        if (Equipped.TryGetValue(steamId, out var equipped) && string.Equals(equipped, itemId, StringComparison.OrdinalIgnoreCase))
            Equipped.Remove(steamId);
    }

    public AccentState AccentsOf(string steamId) => Accents.TryGetValue(steamId, out var accents) ? accents : Accents[steamId] = new();
}

public sealed class SkinCode
{
    public string ItemId { get; set; } = "";
    public DateTimeOffset? ExpiresUtc { get; set; }
    public string RedeemedBy { get; set; } = "";
    public bool Disabled { get; set; }
}

public sealed class SkinPurchase
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string SteamId { get; set; } = "";
    public string ItemId { get; set; } = "";
    public int Coins { get; set; }
    public DateTimeOffset PurchasedUtc { get; set; }
    public bool Refunded { get; set; }
}

public sealed class AccentState
{
    public bool Unlocked { get; set; }
    public Dictionary<string, List<AccentPreset>> Presets { get; set; } = [];
    /// <summary>The colour applied in game per channel.</summary>
    public Dictionary<string, string> Applied { get; set; } = [];
}

public sealed record AccentPurchaseRequest(int ExpectedPrice);
public sealed record AccentPresetRequest(string Name, string Hex);
public sealed record AccentApplyRequest(string Hex);

public static partial class SkinRoutes
{
    private const int AccentPrice = 2000;
    private static readonly string[] Rarities = ["Uncommon", "Rare", "Epic", "Legendary", "Exclusive", "Founder", "Secret", "Admin", "Owner", "Streamer"];
    // What an admin without full skin access manages (the rest are the owner's and the skin managers').
    private static readonly string[] AdminRarities = ["Uncommon", "Rare", "Epic", "Legendary", "Exclusive", "Founder", "Secret"];

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();

    public static void MapSkinRoutes(this WebApplication app)
    {
        MapPlayerRoutes(app);
        MapAccentAndThemeRoutes(app);
        MapStaffRoutes(app);
        MapOwnerRoutes(app);
    }

    private static void MapPlayerRoutes(WebApplication app)
    {
        app.MapGet("api/skins/catalog", (StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(state.Skins.Catalog.Where(entry => entry.Skin.IsVisible).Select(entry => entry.Skin).ToArray());
        });

        app.MapGet("api/skins/profile", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                return Results.Ok(new SkinCommerceProfile
                {
                    Balance = state.Balance(caller),
                    OwnedSkinIds = [.. state.Skins.OwnedBy(caller.SteamId)],
                    EquippedSkinId = state.Skins.Equipped.GetValueOrDefault(caller.SteamId)
                });
            }
        });

        app.MapPost("api/skins/{itemId}/purchase", (string itemId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var skin = state.Skins.Find(itemId)?.Skin;
                if (skin is null || !skin.IsVisible || !skin.IsInStore || !SkinEconomyRules.IsLive(skin.ReleaseStatus) || !SkinEconomyRules.CanAppearInStore(skin.Rarity))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That skin is not in the Store.");
                if (!skin.IsPurchasable || skin.Price <= 0)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"{skin.Name} is available by redemption code only.");
                if (state.Skins.Owns(caller.SteamId, skin.ItemId))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"You already own {skin.Name}.");
                if (state.Balance(caller) < skin.Price)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Not enough Evo Coins: {state.Balance(caller):N0} of {skin.Price:N0}.");
                var balance = state.Credit(caller, -skin.Price);
                state.Skins.OwnedBy(caller.SteamId).Add(skin.ItemId);
                var now = DateTimeOffset.UtcNow;
                state.Skins.Purchases.Add(new SkinPurchase { SteamId = caller.SteamId, ItemId = skin.ItemId, Coins = skin.Price, PurchasedUtc = now });
                state.Audit(caller, "Skins", "PurchaseSkin", caller, skin.Name, skin.ItemId, -skin.Price, balance);
                return Results.Ok(new SkinPurchaseResult { ItemId = skin.ItemId, PricePaid = skin.Price, Balance = balance, AcquiredUtc = now });
            }
        });

        app.MapPost("api/skins/equip", (EquipSkinRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var skin = state.Skins.Find(request.ItemId)?.Skin;
                if (skin is null || !state.Skins.Owns(caller.SteamId, skin.ItemId))
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, "You can only equip a skin in your Collection.");
                state.Skins.Equipped[caller.SteamId] = skin.ItemId;
                return Results.Ok(new SkinEquipResult
                {
                    Succeeded = true, Status = "Equipped", ItemId = skin.ItemId, AppliedUtc = DateTimeOffset.UtcNow,
                    Message = $"{skin.Name} is equipped on your dinosaur."
                });
            }
        });

        app.MapPost("api/skins/redeem", (RedeemSkinCodeRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            var code = request.Code.Trim().ToUpperInvariant();
            lock (state.Sync)
            {
                if (!state.Skins.Codes.TryGetValue(code, out var entry) || entry.Disabled || state.Skins.Find(entry.ItemId) is not { } skin)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That code is not valid.");
                if (entry.RedeemedBy.Length > 0)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "That code has already been used.");
                if (entry.ExpiresUtc <= DateTimeOffset.UtcNow)
                    return StandInJson.Refuse(StatusCodes.Status410Gone, "That code has expired.");
                if (state.Skins.Owns(caller.SteamId, skin.Skin.ItemId))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"You already own {skin.Skin.Name}; the code was not used.");
                entry.RedeemedBy = caller.SteamId;
                state.Skins.OwnedBy(caller.SteamId).Add(skin.Skin.ItemId);
                state.Audit(caller, "Skins", "RedeemCode", caller, skin.Skin.Name, skin.Skin.ItemId);
                return Results.Ok(new SkinPurchaseResult { ItemId = skin.Skin.ItemId, Balance = state.Balance(caller), AcquiredUtc = DateTimeOffset.UtcNow });
            }
        });

        app.MapGet("api/skins/refunds", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            var now = DateTimeOffset.UtcNow;
            lock (state.Sync)
            {
                return Results.Ok(state.Skins.Purchases
                    .Where(purchase => purchase.SteamId == caller.SteamId && !purchase.Refunded && purchase.PurchasedUtc + SkinStore.RefundWindow > now)
                    .Select(purchase => new SkinRefundOption
                    {
                        PurchaseId = purchase.Id,
                        ItemId = purchase.ItemId,
                        Name = state.Skins.Find(purchase.ItemId)?.Skin.Name ?? purchase.ItemId,
                        Coins = purchase.Coins,
                        ExpiresUtc = purchase.PurchasedUtc + SkinStore.RefundWindow,
                        BlockedReason = RefundBlock(state, purchase)
                    }).ToArray());
            }
        });

        app.MapPost("api/skins/refunds/{purchaseId:guid}", (Guid purchaseId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var purchase = state.Skins.Purchases.FirstOrDefault(p => p.Id == purchaseId && p.SteamId == caller.SteamId && !p.Refunded);
                if (purchase is null)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That purchase cannot be refunded.");
                if (purchase.PurchasedUtc + SkinStore.RefundWindow <= DateTimeOffset.UtcNow)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, "The refund window has ended.");
                if (RefundBlock(state, purchase) is { Length: > 0 } blocked)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, blocked);
                purchase.Refunded = true;
                state.Skins.Remove(caller.SteamId, purchase.ItemId);
                var balance = state.Credit(caller, purchase.Coins);
                var name = state.Skins.Find(purchase.ItemId)?.Skin.Name ?? purchase.ItemId;
                state.Audit(caller, "Skins", "RefundSkin", caller, name, purchase.ItemId, purchase.Coins, balance);
                return Results.Ok(new SkinRefundResult(balance, $"{name} was refunded: {purchase.Coins:N0} Evo Coins returned."));
            }
        });
    }

    private static string RefundBlock(StandInState state, SkinPurchase purchase) =>
        string.Equals(state.Skins.Equipped.GetValueOrDefault(purchase.SteamId), purchase.ItemId, StringComparison.OrdinalIgnoreCase)
            ? "Currently equipped. Equip a different skin first."
            : "";

    private static void MapAccentAndThemeRoutes(WebApplication app)
    {
        app.MapGet("api/accents", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(AccentProfileOf(state, caller));
        });

        app.MapPost("api/accents/purchase", (AccentPurchaseRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var accents = state.Skins.AccentsOf(caller.SteamId);
                if (accents.Unlocked)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "Accents are already unlocked on this account.");
                if (request.ExpectedPrice != AccentPrice)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"The price is now {AccentPrice:N0} Evo Coins.");
                if (state.Balance(caller) < AccentPrice)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Not enough Evo Coins: {state.Balance(caller):N0} of {AccentPrice:N0}.");
                var balance = state.Credit(caller, -AccentPrice);
                accents.Unlocked = true;
                state.Audit(caller, "Skins", "UnlockAccents", caller, "Teeth, claws and mouth accents", amount: -AccentPrice, balanceAfter: balance);
                return Results.Ok(AccentProfileOf(state, caller));
            }
        });

        app.MapPut("api/accents/{channel}/presets/{slot:int}", (string channel, int slot, AccentPresetRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            if (AccentRefusal(channel, request.Hex) is { } refusal) return refusal;
            if (slot is < 1 or > 8) return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Presets use slots 1 to 8.");
            lock (state.Sync)
            {
                var accents = state.Skins.AccentsOf(caller.SteamId);
                if (!accents.Unlocked) return StandInJson.Refuse(StatusCodes.Status403Forbidden, "Unlock accents first.");
                var presets = accents.Presets.TryGetValue(channel, out var list) ? list : accents.Presets[channel] = [];
                presets.RemoveAll(preset => preset.Slot == slot);
                presets.Add(new AccentPreset { Slot = slot, Name = string.IsNullOrWhiteSpace(request.Name) ? $"Color {slot}" : request.Name.Trim(), Hex = request.Hex.ToUpperInvariant() });
                return Results.Ok(AccentProfileOf(state, caller));
            }
        });

        app.MapPost("api/accents/{channel}/apply", (string channel, AccentApplyRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            if (AccentRefusal(channel, request.Hex) is { } refusal) return refusal;
            lock (state.Sync)
            {
                var accents = state.Skins.AccentsOf(caller.SteamId);
                if (!accents.Unlocked) return StandInJson.Refuse(StatusCodes.Status403Forbidden, "Unlock accents first.");
                accents.Applied[channel] = request.Hex.ToUpperInvariant();
                return Results.Ok(AccentApplied($"{char.ToUpperInvariant(channel[0])}{channel[1..]} accent set to {request.Hex.ToUpperInvariant()}."));
            }
        });

        app.MapPost("api/accents/apply-combination", (AccentCombinationApply request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                var accents = state.Skins.AccentsOf(caller.SteamId);
                if (!accents.Unlocked) return StandInJson.Refuse(StatusCodes.Status403Forbidden, "Unlock accents first.");
                int[] slots = [request.TeethSlot, request.ClawsSlot, request.MouthSlot];
                var chosen = SkinStore.AccentChannels.Select((channel, i) =>
                    accents.Presets.GetValueOrDefault(channel)?.FirstOrDefault(preset => preset.Slot == slots[i])).ToArray();
                if (chosen.Any(preset => preset is null))
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Choose a saved preset for teeth, claws and mouth.");
                for (var i = 0; i < chosen.Length; i++) accents.Applied[SkinStore.AccentChannels[i]] = chosen[i]!.Hex;
                return Results.Ok(AccentApplied($"Applied {chosen[0]!.Name}, {chosen[1]!.Name} and {chosen[2]!.Name}."));
            }
        });

        app.MapGet("api/app-themes", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(ThemeProfileOf(state, caller));
        });

        app.MapPost("api/app-themes/purchase", (AppThemePurchase request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            if (!AppThemeCatalog.CanAccess(request.ThemeId, caller.SteamId))
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "Unknown app theme.");
            lock (state.Sync)
            {
                var owned = state.Skins.AppThemes.TryGetValue(caller.SteamId, out var themes) ? themes : state.Skins.AppThemes[caller.SteamId] = [];
                if (request.ThemeId == "orange" || owned.Contains(request.ThemeId))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, "You already own this theme.");
                if (request.ExpectedPrice != AppThemeCatalog.PresetPrice)
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"The price is now {AppThemeCatalog.PresetPrice:N0} Evo Coins.");
                if (state.Balance(caller) < AppThemeCatalog.PresetPrice)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, $"Not enough Evo Coins: {state.Balance(caller):N0} of {AppThemeCatalog.PresetPrice:N0}.");
                var balance = state.Credit(caller, -AppThemeCatalog.PresetPrice);
                owned.Add(request.ThemeId);
                state.Audit(caller, "Skins", "PurchaseAppTheme", caller, request.ThemeId, amount: -AppThemeCatalog.PresetPrice, balanceAfter: balance);
                return Results.Ok(ThemeProfileOf(state, caller));
            }
        });
    }

    private static IResult? AccentRefusal(string channel, string? hex) =>
        !SkinStore.AccentChannels.Contains(channel) ? StandInJson.Refuse(StatusCodes.Status404NotFound, "Accents are teeth, claws or mouth.")
        : !HexColor().IsMatch(hex ?? "") ? StandInJson.Refuse(StatusCodes.Status400BadRequest, "Enter a six-digit color such as #FFFFFF.")
        : null;

    private static SkinEquipResult AccentApplied(string message) =>
        new() { Succeeded = true, Status = "Applied", Message = message, AppliedUtc = DateTimeOffset.UtcNow };

    private static AccentProfile AccentProfileOf(StandInState state, StandInAccount caller)
    {
        var accents = state.Skins.AccentsOf(caller.SteamId);
        List<AccentPreset> Presets(string channel) => [.. (accents.Presets.GetValueOrDefault(channel) ?? []).OrderBy(preset => preset.Slot)];
        return new AccentProfile
        {
            Unlocked = accents.Unlocked, SupportsCombinedApply = true, Balance = state.Balance(caller), Price = AccentPrice,
            Teeth = Presets("teeth"), Claws = Presets("claws"), Mouth = Presets("mouth")
        };
    }

    private static AppThemeProfile ThemeProfileOf(StandInState state, StandInAccount caller)
    {
        var owned = state.Skins.AppThemes.GetValueOrDefault(caller.SteamId) ?? [];
        return new AppThemeProfile
        {
            Balance = state.Balance(caller),
            Themes = [.. AppThemeCatalog.Themes.Where(theme => AppThemeCatalog.CanAccess(theme.Id, caller.SteamId)).Select(theme => new AppThemeStatus
            {
                Id = theme.Id, Name = theme.Name,
                Price = theme.Id == "orange" ? 0 : AppThemeCatalog.PresetPrice,
                Owned = theme.Id == "orange" || owned.Contains(theme.Id)
            })]
        };
    }

    /// <summary>
    /// Whether the staff member may manage and hand out this skin: full skin access covers every skin; an owner the animated
    /// skins; another admin the admin rarities and the Admin skin the owner assigned them. Call inside lock (Sync).
    /// </summary>
    private static bool CanManage(StandInState state, StandInAccount caller, SkinCatalogEntry skin) =>
        SkinManagementAccess.HasFullSkinAccess(caller.SteamId, caller.Role)
        || (skin.IsAnimated && caller.Role == UserRole.Owner)
        || (!skin.IsAnimated && AdminRarities.Contains(skin.Rarity, StringComparer.OrdinalIgnoreCase))
        || string.Equals(state.Skins.AdminSkinAssignees.GetValueOrDefault(skin.ItemId), caller.SteamId, StringComparison.Ordinal);

    private static void MapStaffRoutes(WebApplication app)
    {
        var staff = app.MapGroup("api/admin/skins").RequireAuthorization(AuthorizationPolicies.AdminOnly);

        staff.MapGet("", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(state.Skins.Catalog.Where(entry => CanManage(state, caller, entry.Skin)).ToArray());
        });

        staff.MapGet("issuable", (HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync) return Results.Ok(state.Skins.Catalog.Where(entry => CanManage(state, caller, entry.Skin)).Select(entry => entry.Skin).ToArray());
        });

        staff.MapPost("", (SaveSkinCatalogEntryRequest request, HttpContext http, StandInState state) => SaveSkin(http, state, request, null));

        staff.MapPut("{itemId}", (string itemId, SaveSkinCatalogEntryRequest request, HttpContext http, StandInState state) => SaveSkin(http, state, request, itemId));

        staff.MapDelete("{itemId}", (string itemId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.Skins.Find(itemId) is not { } entry || !CanManage(state, caller, entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No skin you manage has that id.");
                // Deleting refunds every purchase still standing, takes the skin from every collection and disables its codes.
                foreach (var purchase in state.Skins.Purchases.Where(p => !p.Refunded && string.Equals(p.ItemId, entry.Skin.ItemId, StringComparison.OrdinalIgnoreCase)))
                {
                    purchase.Refunded = true;
                    if (state.FindAccount(purchase.SteamId) is { } buyer) state.Credit(buyer, purchase.Coins);
                }
                foreach (var steamId in state.Skins.Owned.Keys.ToList()) state.Skins.Remove(steamId, entry.Skin.ItemId);
                foreach (var code in state.Skins.Codes.Values.Where(c => string.Equals(c.ItemId, entry.Skin.ItemId, StringComparison.OrdinalIgnoreCase))) code.Disabled = true;
                state.Skins.AdminSkinAssignees.Remove(entry.Skin.ItemId);
                state.Skins.Catalog.Remove(entry);
                state.Audit(caller, "Skins", "DeleteSkin", null, entry.Skin.Name, entry.Skin.ItemId);
                return Results.Ok(entry);
            }
        });

        staff.MapPost("preview", (PreviewSkinRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            if (request.Colors.Length != 6 || request.Colors.Any(color => color != "KEEP" && !HexColor().IsMatch(color)))
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A preview needs six channels, each #RRGGBB or KEEP.");
            lock (state.Sync) state.Skins.Previews[caller.SteamId] = request.Colors;
            return Results.Ok(new SkinEquipResult
            {
                Succeeded = true, Status = "Previewed", AppliedUtc = DateTimeOffset.UtcNow,
                Message = $"{request.Name} is shown on your dinosaur as a live preview."
            });
        });

        staff.MapPost("codes", (GenerateSkinCodesRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            if (request.Quantity is < 1 or > 25)
                return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Generate 1 to 25 codes at a time.");
            lock (state.Sync)
            {
                if (state.Skins.Find(request.ItemId) is not { } entry || !CanManage(state, caller, entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No skin you may issue has that id.");
                var codes = Enumerable.Range(0, request.Quantity).Select(_ => NewCode()).ToArray();
                foreach (var code in codes) state.Skins.Codes[code] = new SkinCode { ItemId = entry.Skin.ItemId, ExpiresUtc = request.ExpiresUtc };
                state.Audit(caller, "Skins", "GenerateSkinCodes", null, $"{codes.Length} code(s) for {entry.Skin.Name}", entry.Skin.ItemId, codes.Length);
                return Results.Ok(new GeneratedSkinCodes { ItemId = entry.Skin.ItemId, ExpiresUtc = request.ExpiresUtc, Codes = codes });
            }
        });

        staff.MapPost("grant", (GrantSkinToPlayerRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.Skins.Find(request.ItemId) is not { } entry || !CanManage(state, caller, entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No skin you may issue has that id.");
                if (state.FindAccount(request.SteamId) is not { } target)
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No registered player has that Steam id.");
                if (state.Skins.Owns(target.SteamId, entry.Skin.ItemId))
                    return StandInJson.Refuse(StatusCodes.Status409Conflict, $"{target.Username} already owns {entry.Skin.Name}.");
                state.Skins.OwnedBy(target.SteamId).Add(entry.Skin.ItemId);
                state.Audit(caller, "Skins", "GrantSkin", target, entry.Skin.Name, entry.Skin.ItemId);
                return Results.Ok(new GrantSkinToPlayerResult
                {
                    SteamId = target.SteamId, Username = target.Username, ItemId = entry.Skin.ItemId, SkinName = entry.Skin.Name, AcquiredUtc = DateTimeOffset.UtcNow
                });
            }
        });

        staff.MapPost("remove", (RemoveSkinFromPlayerRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.Skins.Find(request.ItemId) is not { } entry || !CanManage(state, caller, entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No skin you may issue has that id.");
                if (state.FindAccount(request.SteamId) is not { } target || !state.Skins.Owns(target.SteamId, entry.Skin.ItemId))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "That player does not own this skin.");
                if (target.Role == UserRole.Owner && caller.Role != UserRole.Owner)
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, "Owner collections are protected.");
                state.Skins.Remove(target.SteamId, entry.Skin.ItemId);
                state.Audit(caller, "Skins", "RemoveSkin", target, entry.Skin.Name, entry.Skin.ItemId);
                return Results.Ok(new RemoveSkinFromPlayerResult
                {
                    SteamId = target.SteamId, Username = target.Username, ItemId = entry.Skin.ItemId, SkinName = entry.Skin.Name, RemovedUtc = DateTimeOffset.UtcNow
                });
            }
        });
    }

    private static IResult SaveSkin(HttpContext http, StandInState state, SaveSkinCatalogEntryRequest request, string? itemId)
    {
        var caller = http.Caller();
        var rarity = Rarities.FirstOrDefault(r => string.Equals(r, request.Rarity?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(request.Name))
            return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A skin needs a name.");
        if (rarity is null)
            return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Unknown rarity: " + request.Rarity);
        if (request.Colors.Length != 6 || request.Colors.Any(color => color != "KEEP" && !HexColor().IsMatch(color)))
            return StandInJson.Refuse(StatusCodes.Status400BadRequest, "A skin needs six channels, each #RRGGBB or KEEP.");
        lock (state.Sync)
        {
            var entry = itemId is null ? new AdminSkinCatalogEntry() : state.Skins.Find(itemId);
            if (entry is null || (itemId is not null && !CanManage(state, caller, entry.Skin)))
                return StandInJson.Refuse(StatusCodes.Status404NotFound, "No skin you manage has that id.");
            var skin = entry.Skin;
            var before = new SkinCatalogEntry { Rarity = rarity, ItemId = skin.ItemId, IsAnimated = skin.IsAnimated };
            if (!CanManage(state, caller, before))
                return StandInJson.Refuse(StatusCodes.Status403Forbidden, $"Only a skin manager can give a skin the {rarity} rarity.");
            if (itemId is null)
            {
                skin.ItemId = UniqueItemId(state, request.Name);
                state.Skins.Catalog.Add(entry);
            }
            skin.Name = request.Name.Trim();
            skin.Description = request.Description;
            skin.Creator = request.Creator;
            skin.Rarity = rarity;
            // A request without a theme leaves an existing skin's theme; a new skin keeps "None".
            if (!string.IsNullOrWhiteSpace(request.EventTheme)) skin.EventTheme = request.EventTheme;
            skin.StreamerName = rarity == "Streamer" ? request.StreamerName : "";
            skin.Colors = request.Colors;
            skin.IsVisible = request.IsVisible;
            skin.IsInStore = request.IsInStore;
            skin.ReleaseStatus = SkinEconomyRules.NormalizeReleaseStatus(request.ReleaseStatus);
            skin.IsPurchasable = request.IsPurchasable && SkinEconomyRules.IsStoreRarity(rarity);
            skin.Price = SkinEconomyRules.GetPrice(rarity);
            entry.GameSkinCode = request.GameSkinCode;
            state.Audit(caller, "Skins", itemId is null ? "CreateSkin" : "SaveSkin", null, $"{skin.Name} ({skin.ReleaseStatus})", skin.ItemId);
            return Results.Ok(entry);
        }
    }

    private static string UniqueItemId(StandInState state, string name)
    {
        var slug = Regex.Replace(name.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        if (slug.Length == 0) slug = "skin";
        var itemId = slug;
        for (var n = 2; state.Skins.Find(itemId) is not null; n++) itemId = $"{slug}-{n}";
        return itemId;
    }

    private static string NewCode()
    {
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = RandomNumberGenerator.GetItems<char>(letters, 8);
        return $"EVO-{new string(chars, 0, 4)}-{new string(chars, 4, 4)}";
    }

    private static void MapOwnerRoutes(WebApplication app)
    {
        // The owner's corner shows these to owners and to whoever manages every skin.
        var owner = app.MapGroup("api/owner/admin-skins").RequireAuthorization(policy => policy.RequireAssertion(context =>
            context.User.IsInRole(nameof(UserRole.Owner)) || context.User.IsInRole(nameof(UserRole.Admin)) &&
            SkinManagementAccess.HasFullSkinAccess(context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "", UserRole.Admin)));

        owner.MapGet("", (StandInState state) =>
        {
            lock (state.Sync) return Results.Ok(state.Skins.Catalog.Where(entry => IsAssignable(entry.Skin)).Select(entry => AdminSkinRecord(state, entry.Skin)).ToArray());
        });

        owner.MapGet("assignees", (StandInState state) =>
        {
            lock (state.Sync)
            {
                return Results.Ok(state.Accounts.Where(account => account.Role == UserRole.Admin)
                    .Select(account => new SkinAdminAssignee { SteamId = account.SteamId, Username = account.Username }).ToArray());
            }
        });

        owner.MapPut("{itemId}/assignee", (string itemId, AssignAdminSkinRequest request, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.Skins.Find(itemId) is not { } entry || !IsAssignable(entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "Only a non-animated Admin skin can be assigned.");
                if (state.FindAccount(request.SteamId) is not { Role: UserRole.Admin } admin)
                    return StandInJson.Refuse(StatusCodes.Status400BadRequest, "Admin skins are assigned to admins.");
                state.Skins.AdminSkinAssignees[entry.Skin.ItemId] = admin.SteamId;
                state.Audit(caller, "Skins", "AssignAdminSkin", admin, entry.Skin.Name, entry.Skin.ItemId);
                return Results.Ok(AdminSkinRecord(state, entry.Skin));
            }
        });

        owner.MapDelete("{itemId}/assignee", (string itemId, HttpContext http, StandInState state) =>
        {
            var caller = http.Caller();
            lock (state.Sync)
            {
                if (state.Skins.Find(itemId) is not { } entry || !IsAssignable(entry.Skin))
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "Only a non-animated Admin skin can be assigned.");
                state.Skins.AdminSkinAssignees.Remove(entry.Skin.ItemId);
                state.Audit(caller, "Skins", "ClearAdminSkin", null, entry.Skin.Name, entry.Skin.ItemId);
                return Results.Ok(AdminSkinRecord(state, entry.Skin));
            }
        });
    }

    private static bool IsAssignable(SkinCatalogEntry skin) =>
        !skin.IsAnimated && string.Equals(skin.Rarity, "Admin", StringComparison.OrdinalIgnoreCase);

    private static OwnerAdminSkinRecord AdminSkinRecord(StandInState state, SkinCatalogEntry skin)
    {
        var admin = state.FindAccount(state.Skins.AdminSkinAssignees.GetValueOrDefault(skin.ItemId));
        return new OwnerAdminSkinRecord { Skin = skin, AssignedAdminSteamId = admin?.SteamId ?? "", AssignedAdminUsername = admin?.Username ?? "" };
    }
}
