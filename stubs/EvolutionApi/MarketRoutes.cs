// Stand-in for the Evolution Companion backend: the Black Market (auctions of stored dinosaurs for Evo Coins), doing the
// real work on the stand-in's wallets and dino storage. The game server's delivery of a won dinosaur is not rebuilt: at
// the close the dinosaur moves straight into the winner's reserved slot.
using Evolution.Shared.Enums;
using Evolution.Shared.Market;
using Evolution.Shared.Models;

namespace EvolutionApi;

public sealed partial class StandInState
{
    public readonly List<MarketListing> MarketListings = [];
    public readonly HashSet<Guid> MarketRequests = [];
    public readonly Dictionary<Guid, List<string>> MarketNotifications = [];

    public StandInAccount? FindAccount(Guid id) => Accounts.FirstOrDefault(account => account.Id == id);

    /// <summary>
    /// Adds a (signed) amount to a player's wallet, found by account id. Call inside lock (Sync).
    /// </summary>
    public void Credit(Guid playerId, int amount)
    {
        if (FindAccount(playerId) is { } account) Credit(account, amount);
    }

    /// <summary>
    /// Ends an auction's reservations: the seller's listed slot and the leader's reserved slot.
    /// </summary>
    public void ReleaseSlots(MarketListing listing)
    {
        FindAccount(listing.SellerId)?.PendingSaleSlotNumbers.Remove(listing.SaleSlot);
        if (listing.LeaderId is { } leaderId) FindAccount(leaderId)?.PendingBidSlotNumbers.Remove(listing.LeaderSlot);
    }

    /// <summary>
    /// Closes every open auction whose time is up: the leader wins (coins to the seller, dinosaur to the reserved slot),
    /// or with no bids the dinosaur stays with the seller.
    /// </summary>
    public void CloseDueAuctions()
    {
        foreach (var listing in MarketListings.Where(l => l.Card.Status == "Open" && l.Card.EndsUtc <= DateTimeOffset.UtcNow))
        {
            listing.Card.CompletedUtc = DateTimeOffset.UtcNow;
            ReleaseSlots(listing);
            if (listing.LeaderId is not { } winnerId)
            {
                listing.Card.Status = "Unsold";
                Notify(listing.SellerId, $"{listing.Card.DisplayTitle} closed without bids. Your dinosaur stays in storage.");
                continue;
            }
            listing.Card.Status = "Sold";
            listing.Card.Winner = FindAccount(winnerId)?.Username ?? "";
            Credit(listing.SellerId, listing.Card.HighestBid);
            if (StoredDinos.FirstOrDefault(d => d.Id == listing.StoredDinoId) is { } dino)
            {
                dino.PlayerId = winnerId;
                dino.SlotNumber = listing.LeaderSlot;
                dino.LastUpdated = DateTime.UtcNow;
            }
            Notify(winnerId, $"You won {listing.Card.DisplayTitle} for {listing.Card.HighestBid:N0} Evo Coins. It is in storage slot {listing.LeaderSlot}.");
            Notify(listing.SellerId, $"{listing.Card.DisplayTitle} sold for {listing.Card.HighestBid:N0} Evo Coins.");
        }
    }

    public void Notify(Guid playerId, string text)
    {
        if (!MarketNotifications.TryGetValue(playerId, out var list)) MarketNotifications[playerId] = list = [];
        list.Insert(0, text);
    }
}

/// <summary>
/// One auction: the card as everyone sees it, plus who is behind it.
/// </summary>
public sealed class MarketListing
{
    public required AuctionCard Card { get; init; }
    public Guid SellerId { get; init; }
    public Guid StoredDinoId { get; init; }
    public int SaleSlot { get; init; }
    public Guid? LeaderId { get; set; }
    public int LeaderSlot { get; set; }
    public HashSet<Guid> Bidders { get; } = [];
    public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
}

public static class MarketRoutes
{
    private const int MaxCoins = 10_000_000;

    public static void MapMarketRoutes(this WebApplication app)
    {
        app.MapGet("api/market", (HttpContext http, StandInState state, string? filter, int? page, int? pageSize, Guid? selectedId) =>
        {
            lock (state.Sync) return Results.Ok(Board(state, http.Caller(), new(filter ?? "Browse", page ?? 1, pageSize ?? 20, selectedId)));
        });

        app.MapPost("api/market/listings", (HttpContext http, StandInState state, ListDinosaurRequest request, string? filter, int? page, int? pageSize, Guid? selectedId) =>
        {
            var seller = http.Caller();
            lock (state.Sync)
            {
                state.CloseDueAuctions();
                if (state.MarketRequests.Add(request.RequestId))
                {
                    var title = request.ListingTitle.Trim();
                    var dino = state.StoredDinos.FirstOrDefault(d => d.Id == request.StoredDinoId && d.PlayerId == seller.Id);
                    string? refusal = dino is null || !Listable(state, dino) ? "Choose one of your stored dinosaurs at 50–100% growth that is not already listed."
                        : request.MinimumBid is < 1 or > MaxCoins ? "The starting bid must be 1 to 10,000,000 Evo Coins."
                        : request.DurationHours is < 1 or > 24 ? "The auction must run 1 to 24 hours."
                        : title.Length is < 1 or > 80 || title.Any(char.IsControl) ? "Enter a listing title of 1–80 characters on one line."
                        : request.SellerDescription.Length > 300 ? "Keep the description to 300 characters."
                        : !IsPhoto(request.PhotoBase64) ? "Add a PNG or JPG photo of 8 MB or less."
                        : null;
                    if (refusal is not null)
                    {
                        state.MarketRequests.Remove(request.RequestId);
                        return StandInJson.Refuse(StatusCodes.Status400BadRequest, refusal);
                    }
                    seller.PendingSaleSlotNumbers.Add(dino!.SlotNumber);
                    state.MarketListings.Add(new MarketListing
                    {
                        SellerId = seller.Id,
                        StoredDinoId = dino!.Id,
                        SaleSlot = dino.SlotNumber,
                        Card = new AuctionCard
                        {
                            Id = Guid.NewGuid(), Dinosaur = dino.DisplayName, Species = dino.DinosaurType, Gender = dino.Gender, Seller = seller.Username,
                            GrowthPercent = dino.GrowthPercent, IsPrime = dino.IsPrimeElder,
                            Details = $"{dino.DinosaurType} · {dino.Gender} · {dino.GrowthPercent:0.#}% · {(dino.IsPrimeElder ? "Prime" : "Not Prime")}",
                            MutationSlots = dino.MutationSlots, ParentMutationSlots = dino.ParentMutationSlots,
                            ElderMutationSlotsA = dino.ElderMutationSlotsA, ElderMutationSlotsB = dino.ElderMutationSlotsB,
                            PhotoBase64 = request.PhotoBase64, SellerDescription = request.SellerDescription, ListingTitle = title,
                            MinimumBid = request.MinimumBid, EndsUtc = DateTimeOffset.UtcNow.AddHours(request.DurationHours), Status = "Open"
                        }
                    });
                }
                return Results.Ok(Board(state, seller, new(filter ?? "Browse", page ?? 1, pageSize ?? 20, selectedId)));
            }
        });

        app.MapPost("api/market/bids", (HttpContext http, StandInState state, AuctionBidRequest request, string? filter, int? page, int? pageSize, Guid? selectedId) =>
        {
            var bidder = http.Caller();
            lock (state.Sync)
            {
                state.CloseDueAuctions();
                if (state.MarketRequests.Add(request.RequestId))
                {
                    var listing = state.MarketListings.FirstOrDefault(l => l.Card.Id == request.AuctionId);
                    var card = listing?.Card;
                    var leading = listing?.LeaderId == bidder.Id;
                    var charge = request.Amount - (leading ? card!.HighestBid : 0);
                    var slot = leading ? listing!.LeaderSlot : EmptySlot(state, bidder);
                    string? refusal = card is not { Status: "Open" } || card.EndsUtc <= DateTimeOffset.UtcNow ? "This auction is not open for bids."
                        : listing!.SellerId == bidder.Id ? "You cannot bid on your own listing."
                        : request.Amount < Math.Max(card.MinimumBid, card.HighestBid + 1) || request.Amount > MaxCoins
                            ? $"Bid at least {Math.Max(card.MinimumBid, card.HighestBid + 1):N0} Evo Coins, up to 10,000,000."
                        : charge > state.Balance(bidder) ? "Not enough Evo Coins for this bid."
                        : slot == 0 ? "You need an empty storage slot to bid. Free or buy a slot first."
                        : null;
                    if (refusal is not null)
                    {
                        state.MarketRequests.Remove(request.RequestId);
                        return StandInJson.Refuse(StatusCodes.Status400BadRequest, refusal);
                    }
                    if (!leading && listing!.LeaderId is { } outbidId)
                    {
                        state.Credit(outbidId, card!.HighestBid);
                        state.FindAccount(outbidId)?.PendingBidSlotNumbers.Remove(listing.LeaderSlot);
                        state.Notify(outbidId, $"You were outbid on {card.DisplayTitle}. Your {card.HighestBid:N0} Evo Coins and slot are released.");
                    }
                    state.Credit(bidder.Id, -charge);
                    listing!.LeaderId = bidder.Id;
                    listing.LeaderSlot = slot;
                    bidder.PendingBidSlotNumbers.Add(slot);
                    listing.Bidders.Add(bidder.Id);
                    card!.HighestBid = request.Amount;
                    card.LeadBidder = bidder.Username;
                    card.BidCount++;
                }
                return Results.Ok(Board(state, bidder, new(filter ?? "Browse", page ?? 1, pageSize ?? 20, selectedId)));
            }
        });

        app.MapPost("api/market/listings/{auctionId:guid}/cancel", (HttpContext http, StandInState state, Guid auctionId, string? filter, int? page, int? pageSize, Guid? selectedId) =>
        {
            var seller = http.Caller();
            lock (state.Sync)
            {
                state.CloseDueAuctions();
                var listing = state.MarketListings.FirstOrDefault(l => l.Card.Id == auctionId);
                if (listing is null || listing.SellerId != seller.Id)
                {
                    return StandInJson.Refuse(StatusCodes.Status403Forbidden, "Only the seller can cancel this listing.");
                }
                if (listing.Card.Status != "Cancelled")
                {
                    if (listing.Card.Status != "Open") return StandInJson.Refuse(StatusCodes.Status400BadRequest, "This auction has already closed.");
                    listing.Card.Status = "Cancelled";
                    listing.Card.CompletedUtc = DateTimeOffset.UtcNow;
                    state.ReleaseSlots(listing);
                    if (listing.LeaderId is { } leaderId)
                    {
                        state.Credit(leaderId, listing.Card.HighestBid);
                        state.Notify(leaderId, $"{listing.Card.DisplayTitle} was cancelled by the seller. Your {listing.Card.HighestBid:N0} Evo Coins and slot are released.");
                    }
                }
                return Results.Ok(Board(state, seller, new(filter ?? "Browse", page ?? 1, pageSize ?? 20, selectedId)));
            }
        });

        // Stand-in only (the backend's closing job): ends an auction now, as if its time were up.
        app.MapPost("api/stand-in/market/{auctionId:guid}/close", (StandInState state, Guid auctionId) =>
        {
            lock (state.Sync)
            {
                if (state.MarketListings.FirstOrDefault(l => l.Card.Id == auctionId) is not { Card.Status: "Open" } listing)
                {
                    return StandInJson.Refuse(StatusCodes.Status404NotFound, "No open auction with this id.");
                }
                listing.Card.EndsUtc = DateTimeOffset.UtcNow;
                state.CloseDueAuctions();
                return Results.Ok(listing.Card);
            }
        }).AllowAnonymous();
    }

    /// <summary>
    /// The board as the caller sees it: the filter's page, the selected auction even off the page, the caller's flags,
    /// wallet, listable dinosaurs and notices.
    /// </summary>
    private static MarketBoard Board(StandInState state, StandInAccount viewer, MarketQuery query)
    {
        state.CloseDueAuctions();
        var now = DateTimeOffset.UtcNow;
        var matching = state.MarketListings.Where(l => query.Filter switch
        {
            "My listings" => l.SellerId == viewer.Id,
            "My bids" => l.Bidders.Contains(viewer.Id),
            _ => l.Card.IsVisibleOnMarket(now) && l.Card.Status is "Open" or "Preparing" or "Delivering" or "Recovery required" or "Sold"
        }).OrderByDescending(l => l.Card.Status == "Open").ThenByDescending(l => l.CreatedUtc).ToList();
        var pageSize = Math.Clamp(query.PageSize, 1, 50);
        var totalPages = Math.Max(1, (matching.Count + pageSize - 1) / pageSize);
        var page = Math.Clamp(query.Page, 1, totalPages);
        return new MarketBoard
        {
            Auctions = [.. matching.Skip((page - 1) * pageSize).Take(pageSize).Select(l => CardFor(l, viewer))],
            Page = page,
            TotalPages = totalPages,
            SelectedAuction = state.MarketListings.FirstOrDefault(l => l.Card.Id == query.SelectedId) is { } selected ? CardFor(selected, viewer) : null,
            AvailableDinosaurs = [.. state.StoredDinos.Where(d => d.PlayerId == viewer.Id && Listable(state, d)).OrderBy(d => d.SlotNumber).Select(d => new MarketDinosaur
            {
                Id = d.Id, SlotNumber = d.SlotNumber,
                Description = $"{d.DisplayName} · {d.DinosaurType} · {d.GrowthPercent:0.#}% · {(d.IsPrimeElder ? "Prime" : "Not Prime")}"
            })],
            Balance = state.Balance(viewer),
            HeldCoins = state.MarketListings.Where(l => l.Card.Status == "Open" && l.LeaderId == viewer.Id).Sum(l => (long)l.Card.HighestBid),
            Notifications = [.. state.MarketNotifications.GetValueOrDefault(viewer.Id, []).Take(20)]
        };
    }

    private static AuctionCard CardFor(MarketListing listing, StandInAccount viewer)
    {
        var card = System.Text.Json.JsonSerializer.Deserialize<AuctionCard>(System.Text.Json.JsonSerializer.Serialize(listing.Card))!;
        card.IsMine = listing.SellerId == viewer.Id;
        card.IsLeading = listing.LeaderId == viewer.Id;
        card.HasBid = listing.Bidders.Contains(viewer.Id);
        return card;
    }

    /// <summary>
    /// Stored, 50–100 % grown and not in an auction that is still open.
    /// </summary>
    private static bool Listable(StandInState state, StoredDino dino) =>
        dino.Status == StoredDinoStatus.Stored && dino.GrowthPercent is >= 50 and <= 100
        && !state.MarketListings.Any(l => l.StoredDinoId == dino.Id && l.Card.Status == "Open");

    /// <summary>
    /// The bidder's lowest owned slot that holds no dinosaur and is not reserved; 0 when there is none.
    /// </summary>
    private static int EmptySlot(StandInState state, StandInAccount bidder) =>
        bidder.OwnedSlotNumbers.Append(1).Distinct().Order().FirstOrDefault(slot => !state.StoredDinos.Any(d => d.PlayerId == bidder.Id && d.SlotNumber == slot)
            && !bidder.PendingBidSlotNumbers.Contains(slot) && !bidder.PendingSaleSlotNumbers.Contains(slot));

    /// <summary>
    /// A PNG or JPG of at most 8 MiB, given as base64.
    /// </summary>
    public static bool IsPhoto(string base64)
    {
        byte[] bytes;
        try { bytes = Convert.FromBase64String(base64); }
        catch (FormatException) { return false; }
        return bytes.Length is > 3 and <= 8 * 1024 * 1024
            && (bytes.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) || bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }));
    }
}
