/*
 * Each public member maps one backend route to a typed call, and nearly all of them end in
 * SendAsync. SendAsync first lets RefreshSessionAsync renew a token that is close to expiry, then
 * sends the request and turns the reply into a SkinApiResult, using ErrorText for HTTP failures
 * and Refusal for DTOs that report their own failure. The state shared across calls is the
 * HttpClient's default Bearer header and the AuthSession, and both change only through
 * AuthenticationService.ApplyAsync or ClearAsync during a refresh. A few wrappers unwrap the
 * result into a bare value or bool, and the seasonal-decoration calls pass through Announce so
 * that listeners hear about every successful read or write.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Evolution.Shared.Auth;
using Evolution.Shared.Bulletin;
using Evolution.Shared.Contracts;
using Evolution.Shared.Dinos;
using Evolution.Shared.Map;
using Evolution.Shared.Market;
using Evolution.Shared.Models;
using Evolution.Shared.Rewards;
using Evolution.Shared.Seasons;
using Evolution.Shared.Skins;
using IsleCompanion.Models;

namespace IsleCompanion.Services;

/// <summary>
/// The app's client for the backend: JSON on relative "api/..." routes through the shared HttpClient.
/// No member throws on a network, HTTP or JSON failure; only a cancelled token ends a call with
/// OperationCanceledException. Failed results carry the HTTP status code in their error text.
/// </summary>
public sealed partial class EvolutionApiService(HttpClient httpClient, AuthSession authSession, SessionStorageService sessionStorage)
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading.
    /// AuthenticationService reuses these options, so login and refresh replies are parsed the same
    /// way as every other reply.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// This gate lets only one refresh run at a time. A second caller waits, then sees the new
    /// expiry and returns true without posting again. The refresh posts through httpClient directly
    /// instead of SendAsync, because SendAsync itself waits on this gate and SemaphoreSlim is not
    /// reentrant.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    /// <summary>
    /// Raised after every successful read or write of the seasonal decorations, possibly off the UI thread.
    /// </summary>
    public event Action<SeasonalDecorationSettings>? SeasonalDecorationsChanged;

    /// <summary>
    /// Both flags are computed on every read from the session's current SteamId and Role. A new
    /// session from a refresh changes them straight away.
    /// </summary>
    public bool CanManageAllSkins => SkinManagementAccess.HasFullSkinAccess(authSession.SteamId, authSession.Role);
    public bool CanManageStreamerSkins => CanManageAllSkins || StreamerSkinAccess.IsDelegatedAdmin(authSession.SteamId, authSession.Role);

    // Auth, shell and permissions
    /// <summary>
    /// Without force the session is refreshed only when the access token is about to expire. A refusal
    /// (4xx) signs the app out: the session, the stored copy and the Bearer header are cleared. An
    /// unreachable backend leaves the session as it is.
    /// </summary>
    public async Task<bool> RefreshSessionAsync(bool force, CancellationToken ct = default)
    {
        // Waiting happens before the try, so a token cancelled while queued throws here without
        // reaching the finally. The gate is therefore released only when it was actually taken.
        await _refreshGate.WaitAsync(ct);
        // Any failure inside, including one from storage during ApplyAsync, comes back as false.
        // The exception propagates only when the caller's token was cancelled.
        try
        {
            // With no refresh token, or one that has expired, nothing is sent and the session is
            // left as it is.
            if (!authSession.HasValidRefreshToken) return false;
            // An access token expiring five minutes from now returns true at once. One expiring
            // thirty seconds from now falls inside the one-minute margin and is refreshed.
            if (!force && authSession.ExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)) return true;
            using var response = await httpClient.PostAsJsonAsync("api/auth/refresh", new RefreshSessionRequest { RefreshToken = authSession.RefreshToken }, Json, ct);
            // Only a 4xx reply signs out. A 5xx reply falls through, fails IsSuccessStatusCode,
            // gives a null session below, and returns false with the session kept.
            if ((int)response.StatusCode is >= 400 and < 500)
            {
                await AuthenticationService.ClearAsync(httpClient, authSession, sessionStorage);
                return false;
            }
            var session = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct) : null;
            if (session is null) return false;
            // The order inside ApplyAsync (memory, then header, then storage) means later requests
            // already carry the new token, even if saving fails afterwards.
            await AuthenticationService.ApplyAsync(httpClient, authSession, sessionStorage, session);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return false; }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// allowEmpty lets a 2xx reply with an empty body count as healthy, and JsonElement accepts any
    /// JSON shape. Like every SendAsync call, this may refresh the session first.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken ct = default) => (await SendAsync<JsonElement>(HttpMethod.Get, "api/health", null, ct, allowEmpty: true)).Succeeded;

    /// <summary>
    /// Refreshes the session first, so a role changed on the server reaches CanManageAllSkins and
    /// CanManageStreamerSkins before the caller re-reads them.
    /// </summary>
    public async Task<bool> GetServerControlAccessAsync(CancellationToken ct = default)
    {
        // The refresh result is discarded, so the access check still runs after a refresh fails.
        // If the refresh was refused, the session and header have been cleared by then.
        await RefreshSessionAsync(true, ct);
        // Any failed call, and any reply without Allowed set to true, gives false.
        return (await GetAsync<ServerControlAccess>("api/server-control/access", ct)).Value?.Allowed == true;
    }

    /// <summary>
    /// This route is read into the same OwnerServerStatus type as the owner status route further
    /// down.
    /// </summary>
    public Task<SkinApiResult<OwnerServerStatus>> GetServerPlayerCountAsync(CancellationToken ct = default) => GetAsync<OwnerServerStatus>("api/server/player-count", ct);

    // Skins, store and collection
    public Task<SkinApiResult<IReadOnlyList<SkinCatalogEntry>>> GetSkinCatalogAsync(CancellationToken ct = default) => GetListAsync<SkinCatalogEntry>("api/skins/catalog", ct);
    public Task<SkinApiResult<SkinCommerceProfile>> GetSkinProfileAsync(CancellationToken ct = default) => GetAsync<SkinCommerceProfile>("api/skins/profile", ct);
    /// <summary>
    /// Escaping keeps an id containing slashes or spaces inside one path segment, so the route
    /// shape cannot change.
    /// </summary>
    public Task<SkinApiResult<SkinPurchaseResult>> PurchaseSkinAsync(string itemId, CancellationToken ct = default) => SendAsync<SkinPurchaseResult>(HttpMethod.Post, $"api/skins/{Uri.EscapeDataString(itemId)}/purchase", null, ct);
    public Task<SkinApiResult<SkinEquipResult>> EquipSkinAsync(string itemId, CancellationToken ct = default) => SendAsync<SkinEquipResult>(HttpMethod.Post, "api/skins/equip", new EquipSkinRequest { ItemId = itemId }, ct);
    public Task<SkinApiResult<SkinPurchaseResult>> RedeemSkinCodeAsync(string code, CancellationToken ct = default) => SendAsync<SkinPurchaseResult>(HttpMethod.Post, "api/skins/redeem", new RedeemSkinCodeRequest { Code = code }, ct);
    public Task<SkinApiResult<IReadOnlyList<SkinRefundOption>>> GetRefundsAsync(CancellationToken ct = default) => GetListAsync<SkinRefundOption>("api/skins/refunds", ct);
    public Task<SkinApiResult<SkinRefundResult>> RefundSkinAsync(Guid purchaseId, CancellationToken ct = default) => SendAsync<SkinRefundResult>(HttpMethod.Post, $"api/skins/refunds/{purchaseId}", null, ct);
    public Task<SkinApiResult<AccentProfile>> GetAccentsAsync(CancellationToken ct = default) => GetAsync<AccentProfile>("api/accents", ct);
    /// <summary>
    /// The anonymous body is serialized by its runtime type in SendAsync, so it goes out as an
    /// object with a single expectedPrice field.
    /// </summary>
    public Task<SkinApiResult<AccentProfile>> PurchaseAccentsAsync(int expectedPrice, CancellationToken ct = default) => SendAsync<AccentProfile>(HttpMethod.Post, "api/accents/purchase", new { expectedPrice }, ct);
    public Task<SkinApiResult<AccentProfile>> SaveAccentAsync(string channel, int slot, string name, string hex, CancellationToken ct = default) => SendAsync<AccentProfile>(HttpMethod.Put, $"api/accents/{Uri.EscapeDataString(channel)}/presets/{slot}", new { name, hex }, ct);
    public Task<SkinApiResult<SkinEquipResult>> ApplyAccentAsync(string channel, string hex, CancellationToken ct = default) => SendAsync<SkinEquipResult>(HttpMethod.Post, $"api/accents/{Uri.EscapeDataString(channel)}/apply", new { hex }, ct);
    /// <summary>
    /// The three slot numbers go out as the fields of one AccentCombinationApply record, not as
    /// route parameters.
    /// </summary>
    public Task<SkinApiResult<SkinEquipResult>> ApplyAccentCombinationAsync(int teethSlot, int clawsSlot, int mouthSlot, CancellationToken ct = default) => SendAsync<SkinEquipResult>(HttpMethod.Post, "api/accents/apply-combination", new AccentCombinationApply(teethSlot, clawsSlot, mouthSlot), ct);
    public Task<SkinApiResult<MapIconProfile>> GetMapIconsAsync(CancellationToken ct = default) => GetAsync<MapIconProfile>("api/map-icons", ct);
    public Task<SkinApiResult<MapIconProfile>> PurchaseMapIconAsync(string iconId, int expectedPrice, CancellationToken ct = default) => SendAsync<MapIconProfile>(HttpMethod.Post, "api/map-icons/purchase", new MapIconPurchase(iconId, expectedPrice), ct);
    public Task<SkinApiResult<AppThemeProfile>> GetAppThemesAsync(CancellationToken ct = default) => GetAsync<AppThemeProfile>("api/app-themes", ct);
    /// <summary>
    /// The expected price travels with the theme id in one AppThemePurchase body. The reply is the
    /// whole AppThemeProfile, the same one GetAppThemesAsync reads.
    /// </summary>
    public Task<SkinApiResult<AppThemeProfile>> PurchaseAppThemeAsync(string themeId, int expectedPrice, CancellationToken ct = default) => SendAsync<AppThemeProfile>(HttpMethod.Post, "api/app-themes/purchase", new AppThemePurchase(themeId, expectedPrice), ct);

    // Admin skin catalog and distribution
    public Task<SkinApiResult<IReadOnlyList<AdminSkinCatalogEntry>>> GetAdminSkinCatalogAsync(CancellationToken ct = default) => GetListAsync<AdminSkinCatalogEntry>("api/admin/skins", ct);
    /// <summary>
    /// Create posts to the collection route. Save puts to the item route built from request.ItemId,
    /// sending the same request type as the body.
    /// </summary>
    public Task<SkinApiResult<AdminSkinCatalogEntry>> CreateAdminSkinAsync(SaveSkinCatalogEntryRequest request, CancellationToken ct = default) => SendAsync<AdminSkinCatalogEntry>(HttpMethod.Post, "api/admin/skins", request, ct);
    public Task<SkinApiResult<AdminSkinCatalogEntry>> SaveAdminSkinAsync(SaveSkinCatalogEntryRequest request, CancellationToken ct = default) => SendAsync<AdminSkinCatalogEntry>(HttpMethod.Put, $"api/admin/skins/{Uri.EscapeDataString(request.ItemId)}", request, ct);
    /// <summary>
    /// A delete is expected to answer with the removed entry's DTO. An empty 2xx reply therefore
    /// becomes Fail, since allowEmpty is not set.
    /// </summary>
    public Task<SkinApiResult<AdminSkinCatalogEntry>> DeleteAdminSkinAsync(string itemId, CancellationToken ct = default) => SendAsync<AdminSkinCatalogEntry>(HttpMethod.Delete, $"api/admin/skins/{Uri.EscapeDataString(itemId)}", null, ct);
    public Task<SkinApiResult<SkinEquipResult>> PreviewAdminSkinAsync(PreviewSkinRequest request, CancellationToken ct = default) => SendAsync<SkinEquipResult>(HttpMethod.Post, "api/admin/skins/preview", request, ct);
    public Task<SkinApiResult<IReadOnlyList<SkinCatalogEntry>>> GetIssuableSkinsAsync(CancellationToken ct = default) => GetListAsync<SkinCatalogEntry>("api/admin/skins/issuable", ct);
    /// <summary>
    /// The item id and the quantity travel in the body rather than in the route.
    /// </summary>
    public Task<SkinApiResult<GeneratedSkinCodes>> GenerateSkinCodesAsync(string itemId, int quantity, CancellationToken ct = default) => SendAsync<GeneratedSkinCodes>(HttpMethod.Post, "api/admin/skins/codes", new GenerateSkinCodesRequest { ItemId = itemId, Quantity = quantity }, ct);
    public Task<SkinApiResult<GrantSkinToPlayerResult>> GrantSkinToPlayerAsync(string itemId, string steamId, CancellationToken ct = default) => SendAsync<GrantSkinToPlayerResult>(HttpMethod.Post, "api/admin/skins/grant", new GrantSkinToPlayerRequest { ItemId = itemId, SteamId = steamId }, ct);
    public Task<SkinApiResult<RemoveSkinFromPlayerResult>> RemoveSkinFromPlayerAsync(string itemId, string steamId, CancellationToken ct = default) => SendAsync<RemoveSkinFromPlayerResult>(HttpMethod.Post, "api/admin/skins/remove", new RemoveSkinFromPlayerRequest { ItemId = itemId, SteamId = steamId }, ct);

    // Wallets (admin Evo Coins)
    public Task<SkinApiResult<IReadOnlyList<AdminEvoCoinAccount>>> GetAdminEvoCoinAccountsAsync(CancellationToken ct = default) => GetListAsync<AdminEvoCoinAccount>("api/admin/wallets", ct);
    /// <summary>
    /// Grant and deduct take caller-built request DTOs and send them unchanged. Any refusal comes
    /// back as Fail carrying the server's text.
    /// </summary>
    public Task<SkinApiResult<GrantEvoCoinsResult>> GrantAdminEvoCoinsAsync(GrantEvoCoinsRequest request, CancellationToken ct = default) => SendAsync<GrantEvoCoinsResult>(HttpMethod.Post, "api/admin/wallets/grant", request, ct);
    public Task<SkinApiResult<DeductEvoCoinsResult>> DeductAdminEvoCoinsAsync(DeductEvoCoinsRequest request, CancellationToken ct = default) => SendAsync<DeductEvoCoinsResult>(HttpMethod.Post, "api/admin/wallets/deduct", request, ct);
    public Task<SkinApiResult<HourlyCoinRate>> GetHourlyCoinRateAsync(CancellationToken ct = default) => GetAsync<HourlyCoinRate>("api/server-control/hourly-coin-rate", ct);
    public Task<SkinApiResult<HourlyCoinRate>> SetHourlyCoinRateAsync(UpdateHourlyCoinRate request, CancellationToken ct = default) => SendAsync<HourlyCoinRate>(HttpMethod.Put, "api/server-control/hourly-coin-rate", request, ct);

    // Map
    public Task<SkinApiResult<PlayerMapPosition>> GetCurrentPlayerPositionAsync(CancellationToken ct = default) => GetAsync<PlayerMapPosition>("api/map/me", ct);
    /// <summary>
    /// Unwrapped to a plain list, so a failed request looks the same as an empty one: the caller
    /// gets an empty list and no error text.
    /// </summary>
    public async Task<IReadOnlyList<AdminPlayerMapPosition>> GetAdminPlayersAsync(CancellationToken ct = default) => (await GetListAsync<AdminPlayerMapPosition>("api/map/admin/players", ct)).Value ?? [];
    public async Task<PrimeConditionStatus> GetPrimeConditionsAsync(CancellationToken ct = default) => (await GetAsync<PrimeConditionStatus>("api/map/prime-conditions", ct)).Value!;

    // Dinos, storage and slay
    public Task<SkinApiResult<IReadOnlyList<StoredDino>>> GetStoredDinosAsync(CancellationToken ct = default) => GetListAsync<StoredDino>("api/dinos/stored", ct);
    /// <summary>
    /// A Guid in an interpolated route uses its default hyphenated form, which needs no escaping.
    /// </summary>
    public Task<SkinApiResult<DeleteStoredDinoResponse>> DeleteStoredDinoAsync(Guid storedDinoId, CancellationToken ct = default) => SendAsync<DeleteStoredDinoResponse>(HttpMethod.Delete, $"api/dinos/stored/{storedDinoId}", null, ct);
    public Task<SkinApiResult<DinoStorageAccessResponse>> GetDinoStorageAccessAsync(CancellationToken ct = default) => GetAsync<DinoStorageAccessResponse>("api/dinos/storage", ct);
    public Task<SkinApiResult<PurchaseDinoStorageSlotResponse>> PurchaseDinoStorageSlotAsync(int slotNumber, CancellationToken ct = default) => SendAsync<PurchaseDinoStorageSlotResponse>(HttpMethod.Post, $"api/dinos/storage/slots/{slotNumber}/purchase", null, ct);
    public Task<SkinApiResult<RenameDinoStorageSlotRequest>> RenameDinoStorageSlotAsync(int slotNumber, string name, CancellationToken ct = default) => SendAsync<RenameDinoStorageSlotRequest>(HttpMethod.Put, $"api/dinos/storage/slots/{slotNumber}/name", new RenameDinoStorageSlotRequest { Name = name }, ct);
    /// <summary>
    /// Store and activate both post a body naming the game player. They differ only in whether a
    /// slot number or a stored dino id goes with it.
    /// </summary>
    public Task<SkinApiResult<DinoOperationResponse>> StoreDinoAsync(int slotNumber, string gamePlayerId, CancellationToken ct = default) => SendAsync<DinoOperationResponse>(HttpMethod.Post, "api/dinos/store", new StoreDinoRequest { SlotNumber = slotNumber, GamePlayerId = gamePlayerId }, ct);
    public Task<SkinApiResult<DinoOperationResponse>> ApplyStoredDinoAsync(Guid storedDinoId, string gamePlayerId, CancellationToken ct = default) => SendAsync<DinoOperationResponse>(HttpMethod.Post, "api/dinos/activate", new ActivateStoredDinoRequest { StoredDinoId = storedDinoId, GamePlayerId = gamePlayerId }, ct);
    public Task<SkinApiResult<IReadOnlyList<DinoOperation>>> GetDinoOperationsAsync(CancellationToken ct = default) => GetListAsync<DinoOperation>("api/dinos/operations", ct);
    public Task<SkinApiResult<DinoOperationStatusResponse>> GetDinoOperationAsync(Guid operationId, CancellationToken ct = default) => GetAsync<DinoOperationStatusResponse>($"api/dinos/operations/{operationId}", ct);
    /// <summary>
    /// The GET and the POST share the route api/dinos/slay. A slay reply whose Success is false
    /// becomes Fail through Refusal.
    /// </summary>
    public Task<SkinApiResult<DinosaurSlayStatus>> GetSlayStatusAsync(CancellationToken ct = default) => GetAsync<DinosaurSlayStatus>("api/dinos/slay", ct);
    public Task<SkinApiResult<DinosaurSlayResult>> SlayMyDinosaurAsync(CancellationToken ct = default) => SendAsync<DinosaurSlayResult>(HttpMethod.Post, "api/dinos/slay", null, ct);

    // Black Market: the board comes back filtered and paged as the query asks
    public Task<SkinApiResult<MarketBoard>> GetMarketAsync(CancellationToken ct, MarketQuery query) => GetAsync<MarketBoard>("api/market" + QueryString(query), ct);
    /// <summary>
    /// Every market write sends the caller's current query along, so the board that comes back
    /// already matches the filter and page on screen.
    /// </summary>
    public Task<SkinApiResult<MarketBoard>> ListMarketAsync(ListDinosaurRequest request, CancellationToken ct, MarketQuery query) => SendAsync<MarketBoard>(HttpMethod.Post, "api/market/listings" + QueryString(query), request, ct);
    public Task<SkinApiResult<MarketBoard>> BidMarketAsync(AuctionBidRequest request, CancellationToken ct, MarketQuery query) => SendAsync<MarketBoard>(HttpMethod.Post, "api/market/bids" + QueryString(query), request, ct);
    public Task<SkinApiResult<MarketBoard>> CancelMarketAsync(Guid auctionId, CancellationToken ct, MarketQuery query) => SendAsync<MarketBoard>(HttpMethod.Post, $"api/market/listings/{auctionId}/cancel" + QueryString(query), null, ct);

    // Bulletin board
    public Task<SkinApiResult<BulletinSnapshot>> GetBulletinAsync(CancellationToken ct = default) => GetAsync<BulletinSnapshot>("api/bulletin", ct);
    /// <summary>
    /// Commands and reads both answer with a full BulletinSnapshot, so the caller can replace its
    /// board after either one.
    /// </summary>
    public Task<SkinApiResult<BulletinSnapshot>> SendBulletinAsync(BulletinCommand command, CancellationToken ct = default) => SendAsync<BulletinSnapshot>(HttpMethod.Post, "api/bulletin/commands", command, ct);
    public Task<SkinApiResult<BulletinMedia>> GetBulletinMediaAsync(string mediaId, CancellationToken ct = default) => GetAsync<BulletinMedia>($"api/bulletin/media/{Uri.EscapeDataString(mediaId)}", ct);
    /// <summary>
    /// The search text is escaped into the query string. A value such as "a&amp;b" therefore stays
    /// one parameter.
    /// </summary>
    public Task<SkinApiResult<List<BulletinPlayer>>> SearchBulletinPlayersAsync(string query, CancellationToken ct = default) => GetAsync<List<BulletinPlayer>>($"api/bulletin/players?query={Uri.EscapeDataString(query)}", ct);

    // Rewards
    public Task<SkinApiResult<DailyWheelStatus>> GetDailyWheelAsync(CancellationToken ct = default) => GetAsync<DailyWheelStatus>("api/rewards/daily-wheel", ct);
    public Task<SkinApiResult<DailyWheelStatus>> SpinDailyWheelAsync(DailySpinRequest request, CancellationToken ct = default) => SendAsync<DailyWheelStatus>(HttpMethod.Post, "api/rewards/daily-wheel/spin", request, ct);

    // Seasonal decorations
    public Task<SkinApiResult<SeasonalDecorationSettings>> GetSeasonalDecorationsAsync(CancellationToken ct = default) => Announce(GetAsync<SeasonalDecorationSettings>("api/seasonal-decorations", ct));
    /// <summary>
    /// The expected revision goes with the season in the body. Announce raises
    /// SeasonalDecorationsChanged only if the server accepts the change.
    /// </summary>
    public Task<SkinApiResult<SeasonalDecorationSettings>> SetSeasonalDecorationsAsync(string season, long expectedRevision, CancellationToken ct = default) => Announce(SendAsync<SeasonalDecorationSettings>(HttpMethod.Put, "api/seasonal-decorations", new SetSeasonalDecorationsRequest(season, expectedRevision), ct));

    // Owner: staff roles, server control access, admin skin assignments, audit
    public async Task<IReadOnlyList<OwnerSteamUserRecord>> GetOwnerUsersAsync(CancellationToken ct = default) => (await GetListAsync<OwnerSteamUserRecord>("api/owner/users", ct)).Value ?? [];
    /// <summary>
    /// Only success is reported. allowEmpty lets a 2xx reply with no body count, and the error text
    /// of a failure is dropped.
    /// </summary>
    public async Task<bool> UpdateOwnerUserRoleAsync(string steamId, UserRole role, CancellationToken ct = default) => (await SendAsync<JsonElement>(HttpMethod.Put, $"api/owner/users/{Uri.EscapeDataString(steamId)}/role", new UpdateSteamUserRoleRequest { Role = role }, ct, allowEmpty: true)).Succeeded;
    /// <summary>
    /// The steam id is escaped into the route, and the new flag goes in an
    /// UpdateServerControlAccess body.
    /// </summary>
    public Task<SkinApiResult<ServerControlAccess>> SetServerControlAccessAsync(string steamId, bool allowed, CancellationToken ct = default) => SendAsync<ServerControlAccess>(HttpMethod.Put, $"api/owner/users/{Uri.EscapeDataString(steamId)}/server-control", new UpdateServerControlAccess(allowed), ct);
    public Task<SkinApiResult<IReadOnlyList<OwnerAdminSkinRecord>>> GetOwnerAdminSkinsAsync(CancellationToken ct = default) => GetListAsync<OwnerAdminSkinRecord>("api/owner/admin-skins", ct);
    public Task<SkinApiResult<IReadOnlyList<SkinAdminAssignee>>> GetSkinAdminAssigneesAsync(CancellationToken ct = default) => GetListAsync<SkinAdminAssignee>("api/owner/admin-skins/assignees", ct);
    public Task<SkinApiResult<OwnerAdminSkinRecord>> AssignOwnerAdminSkinAsync(string itemId, string steamId, CancellationToken ct = default) => SendAsync<OwnerAdminSkinRecord>(HttpMethod.Put, $"api/owner/admin-skins/{Uri.EscapeDataString(itemId)}/assignee", new AssignAdminSkinRequest { SteamId = steamId }, ct);
    public Task<SkinApiResult<OwnerAdminSkinRecord>> ClearOwnerAdminSkinAsync(string itemId, CancellationToken ct = default) => SendAsync<OwnerAdminSkinRecord>(HttpMethod.Delete, $"api/owner/admin-skins/{Uri.EscapeDataString(itemId)}/assignee", null, ct);
    public Task<SkinApiResult<OwnerAuditSnapshot>> GetOwnerAuditAsync(CancellationToken ct = default) => GetAsync<OwnerAuditSnapshot>("api/owner/audit", ct);

    // Server control
    public Task<SkinApiResult<OwnerServerControlSnapshot>> GetOwnerServerControlAsync(CancellationToken ct = default) => GetAsync<OwnerServerControlSnapshot>("api/server-control", ct);
    public Task<SkinApiResult<OwnerServerStatus>> GetOwnerServerStatusAsync(CancellationToken ct = default) => GetAsync<OwnerServerStatus>("api/server-control/status", ct);
    public Task<SkinApiResult<OwnerServerControlSnapshot>> RestartOwnerServerAsync(OwnerServerRestartRequest request, CancellationToken ct = default) => SendAsync<OwnerServerControlSnapshot>(HttpMethod.Post, "api/server-control/restart", request, ct);

    /// <summary>
    /// A GET is simply SendAsync with no body and without allowEmpty, so an empty 2xx reply is a
    /// failure.
    /// </summary>
    private Task<SkinApiResult<T>> GetAsync<T>(string route, CancellationToken ct) => SendAsync<T>(HttpMethod.Get, route, null, ct);

    private async Task<SkinApiResult<IReadOnlyList<T>>> GetListAsync<T>(string route, CancellationToken ct)
    {
        // The list is read as List<T> and then re-wrapped. On success Value is non-null, because
        // SendAsync already turns a null body into Fail.
        var result = await GetAsync<List<T>>(route, ct);
        return result.Succeeded ? SkinApiResult<IReadOnlyList<T>>.Ok(result.Value!) : SkinApiResult<IReadOnlyList<T>>.Fail(result.Error);
    }

    /// <summary>
    /// Refreshes a session about to expire, then sends. A non-2xx reply, an unreachable backend, an
    /// unreadable or empty body, or a DTO whose own flag says it failed all become Fail.
    /// </summary>
    private async Task<SkinApiResult<T>> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct, bool allowEmpty = false)
    {
        // The refresh is inside the try as well, so its failures are absorbed here too. A
        // cancelled token escapes from either step.
        try
        {
            // The refresh outcome is ignored. The request goes out with whatever Bearer header is
            // set after it, possibly none if the refresh signed the app out.
            await RefreshSessionAsync(false, ct);
            // The route is relative and resolves against the HttpClient's BaseAddress. A body of
            // declared type object is serialized with its runtime type so that all its fields are
            // written.
            using var request = new HttpRequestMessage(method, route) { Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json) };
            using var response = await httpClient.SendAsync(request, ct);
            // The body is read before the status check so that ErrorText can pull the server's
            // message out of an error reply.
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode) return SkinApiResult<T>.Fail(ErrorText(response.StatusCode, text));
            // With allowEmpty, a blank 2xx body gives Ok(default): a default JsonElement for the
            // callers that use this, not a parsed value.
            if (allowEmpty && string.IsNullOrWhiteSpace(text)) return SkinApiResult<T>.Ok(default!);
            // A literal JSON null gives null and then Fail below. A blank body without allowEmpty
            // throws JsonException and ends in the catch.
            var value = JsonSerializer.Deserialize<T>(text, Json);
            if (value is null) return SkinApiResult<T>.Fail($"The server sent an empty reply (HTTP {(int)response.StatusCode}).");
            // A reply can be HTTP 200 and still a failure: Refusal turns a DTO's own false success
            // flag into Fail with its message.
            return Refusal(value) is { } message ? SkinApiResult<T>.Fail(message) : SkinApiResult<T>.Ok(value);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // Only JsonException gets the unreadable-reply text. Everything else, including an
            // HttpClient timeout that the caller did not cancel, is reported as unreachable with
            // the exception's message.
            return SkinApiResult<T>.Fail(exception is JsonException ? "The server sent a reply the app could not read." : "The server could not be reached. " + exception.Message);
        }
    }

    /// <summary>
    /// The backend's own message (a JSON string, or a message, error or detail/title field), followed
    /// by the status code unless withStatus is false; the status text alone when the body has none.
    /// </summary>
    internal static string ErrorText(HttpStatusCode status, string body, bool withStatus = true)
    {
        // message stays null for a JSON array, number or object with none of the listed fields,
        // and that leads to the status-only text below.
        string? message = null;
        try
        {
            // An empty or non-JSON body throws JsonException here, and the catch below handles it.
            var json = JsonSerializer.Deserialize<JsonElement>(body);
            // Fields are tried in the order message, error, detail, title. The first one that is a
            // non-blank string wins, and fields of other kinds are skipped.
            message = json.ValueKind == JsonValueKind.String ? json.GetString()
                : json.ValueKind == JsonValueKind.Object ? new[] { "message", "error", "detail", "title" }
                    .Select(name => json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) : null;
        }
        catch (JsonException) { message = body.Length is > 0 and < 300 ? body.Trim() : null; }
        // Examples: body {"error":"Not enough coins"} with 400 gives "Not enough coins (HTTP
        // 400)". The plain text "Bad input" gives "Bad input (HTTP 400)". An empty body with 404
        // gives "The server answered HTTP 404 (NotFound)." A non-JSON body of 300 characters or
        // more is dropped, leaving the status-only text.
        return string.IsNullOrWhiteSpace(message) ? $"The server answered HTTP {(int)status} ({status})." : withStatus ? $"{message} (HTTP {(int)status})" : message;
    }

    /// <summary>
    /// Only the five listed DTOs can refuse, and only when their flag is false. A blank message
    /// becomes a generic refusal text, and every other type passes through as null.
    /// </summary>
    private static string? Refusal(object value) => value switch
    {
        DinoOperationResponse { Success: false } reply => reply.Message,
        DeleteStoredDinoResponse { Success: false } reply => reply.Message,
        PurchaseDinoStorageSlotResponse { Success: false } reply => reply.Message,
        DinosaurSlayResult { Success: false } reply => reply.Message,
        SkinEquipResult { Succeeded: false } reply => reply.Message,
        _ => null
    } is { } message ? (string.IsNullOrWhiteSpace(message) ? "The server refused the request." : message) : null;

    /// <summary>
    /// Example: filter "raptor pack", page 2, size 20 and no selection give
    /// "?filter=raptor%20pack&amp;page=2&amp;pageSize=20". The selectedId parameter is added only
    /// when SelectedId has a value.
    /// </summary>
    private static string QueryString(MarketQuery query) =>
        $"?filter={Uri.EscapeDataString(query.Filter)}&page={query.Page}&pageSize={query.PageSize}" + (query.SelectedId is { } id ? $"&selectedId={id}" : "");

    /// <summary>
    /// Wraps a seasonal-decoration call so that listeners see each successful result.
    /// </summary>
    private async Task<SkinApiResult<SeasonalDecorationSettings>> Announce(Task<SkinApiResult<SeasonalDecorationSettings>> call)
    {
        var result = await call;
        // Handlers run before the caller gets the result, on whichever thread continued the await.
        // Failed or empty results raise nothing.
        if (result.Succeeded && result.Value is not null) SeasonalDecorationsChanged?.Invoke(result.Value);
        return result;
    }
}
