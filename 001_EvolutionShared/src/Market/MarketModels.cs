/*
 * Defines the market's data shapes: request records for listing a stored dinosaur, bidding and
 * querying a board page, and the board, auction card and sellable-dinosaur models sent back for
 * display. AuctionCard holds raw fields filled in by its builder and derives its display text from
 * them, keyed on Status strings such as Open, Sold, Unsold, Cancelled and Recovery required. The
 * skin refund types describe refundable purchases and a refund's outcome.
 */
namespace Evolution.Shared.Market;

public sealed record ListDinosaurRequest(
    Guid RequestId,
    Guid StoredDinoId,
    int MinimumBid,
    string PhotoBase64 = "",
    string SellerDescription = "",
    int DurationHours = 24,
    string ListingTitle = "");
public sealed record AuctionBidRequest(Guid RequestId, Guid AuctionId, int Amount);
public sealed record MarketQuery(
    string Filter = "Browse",
    int Page = 1,
    int PageSize = 20,
    Guid? SelectedId = null);
public sealed record MarketPhotoResponse(string Base64);

public sealed class MarketBoard
{
    public List<AuctionCard> Auctions { get; set; } = [];
    public int Page { get; set; } = 1;
    public int TotalPages { get; set; } = 1;
    public AuctionCard? SelectedAuction { get; set; }
    public List<MarketDinosaur> AvailableDinosaurs { get; set; } = [];
    public int Balance { get; set; }
    public long HeldCoins { get; set; }
    public List<string> Notifications { get; set; } = [];
    public string Message { get; set; } =
        "Each listing shows its closing time. Leading bids reserve coins and an eligible empty slot.";
}

public sealed class AuctionCard
{
    public Guid Id { get; set; }
    public string Dinosaur { get; set; } = "";
    public string Species { get; set; } = "";
    public string Details { get; set; } = "";
    public string Seller { get; set; } = "";
    public string LeadBidder { get; set; } = "";
    public string Gender { get; set; } = "";
    public string MutationSlots { get; set; } = "";
    public string ParentMutationSlots { get; set; } = "";
    public string ElderMutationSlotsA { get; set; } = "";
    public string ElderMutationSlotsB { get; set; } = "";
    public decimal GrowthPercent { get; set; }
    public bool IsPrime { get; set; }
    /// <summary>
    /// Cancelled wins first; then a blank LeadBidder reads as no bids, and a Sold card labels the
    /// name as the winning rather than lead bidder.
    /// </summary>
    public string LeadBidderText => Status == "Cancelled" ? "No coins held"
        : string.IsNullOrWhiteSpace(LeadBidder) ? "Lead bidder: No bids yet"
        : $"{(Status == "Sold" ? "Winning bidder" : "Lead bidder")}: {LeadBidder}";
    /// <summary>
    /// The 0.## format drops trailing zeros, so 50.0 shows as "Growth: 50%" and 12.3456 as
    /// "12.35%".
    /// </summary>
    public string GrowthText => $"Growth: {GrowthPercent:0.##}%";
    public string PrimeText => IsPrime ? "Prime" : "Not Prime";
    public bool HasSellerDescription => !string.IsNullOrWhiteSpace(SellerDescription);
    public bool HasMutations => AllMutations.Length > 0;
    /// <summary>
    /// Builds up to four labelled groups separated by blank lines; a group whose filtered list is
    /// empty is dropped with its heading, which leaves HasMutations false when all four are empty.
    /// </summary>
    public string AllMutations => string.Join("\n\n", new[]
        {
            ("Main mutations", FormatMutations(MutationSlots)),
            ("Inherited mutations 1", FormatMutations(ParentMutationSlots)),
            ("Inherited mutations 2", FormatMutations(ElderMutationSlotsA)),
            ("Inherited mutations 3", FormatMutations(ElderMutationSlotsB))
        }
        .Where(group => group.Item2.Length > 0)
        .Select(group => $"{group.Item1}\n{group.Item2}"));
    /// <summary>
    /// Splits comma-separated name=value entries and keeps only those whose value is non-empty and
    /// not None or Not recorded, ignoring case, one per line with '=' shown as ': '. For example
    /// "Speed=Fast, Bite=None" yields "Speed: Fast"; null input yields an empty string.
    /// </summary>
    private static string FormatMutations(string value) => string.Join(
        "\n",
        (value ?? "").Split(',')
            .Select(entry => entry.Trim())
            .Where(entry =>
            {
                // Splitting with a limit of 2 keeps any later '=' inside the value, and Last()
                // falls back to the whole entry when it has no '='.
                var assigned = entry.Split('=', 2).Last().Trim();
                return assigned.Length > 0 &&
                       !assigned.Equals("None", StringComparison.OrdinalIgnoreCase) &&
                       !assigned.Equals("Not recorded", StringComparison.OrdinalIgnoreCase);
            })
            .Select(entry => entry.Replace("=", ": ")));
    public string PhotoBase64 { get; set; } = "";
    public Guid? PhotoId { get; set; }
    public bool HasPhoto => PhotoId is not null || !string.IsNullOrEmpty(PhotoBase64);
    public string SellerDescription { get; set; } = "";
    public string ListingTitle { get; set; } = "";
    /// <summary>
    /// Falls back from the seller's title to the species, then to the dinosaur name, skipping
    /// whitespace-only values.
    /// </summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(ListingTitle) ? ListingTitle
        : !string.IsNullOrWhiteSpace(Species) ? Species : Dinosaur;
    public string SpeciesText => $"Species: {(string.IsNullOrWhiteSpace(Species) ? "Not recorded" : Species)}";
    /// <summary>
    /// Checked in order: recovery, cancelled, sold, then a HighestBid of zero or less shows the
    /// starting bid.
    /// </summary>
    public string BidSummary => Status == "Recovery required" ? "Temporarily unavailable · recovery required"
        : Status == "Cancelled" ? "Cancelled · bids refunded"
        : IsSold ? $"Sold for {HighestBid:N0} Evo Coins"
        : HighestBid <= 0 ? $"Starting bid: {MinimumBid:N0} Evo Coins · No bids yet"
        : $"Current bid: {HighestBid:N0} Evo Coins";
    /// <summary>
    /// Open reads Closes, Sold and Unsold read Ended, other statuses print their own name;
    /// Cancelled uses CompletedUtc when set, else EndsUtc.
    /// </summary>
    public string ClosingText => $"{(Status == "Open" ? "Closes" : (Status == "Sold" || Status == "Unsold" ? "Ended" : Status))} {(Status == "Cancelled" ? (CompletedUtc ?? EndsUtc) : EndsUtc).ToLocalTime():g}";
    /// <summary>
    /// Shows the larger of minimum and highest bid, so MinimumBid 100 with no bids reads 100.
    /// </summary>
    public string Summary => $"{Status} · {Math.Max(MinimumBid, HighestBid):N0} Evo Coins · closes {(Status == "Cancelled" ? (CompletedUtc ?? EndsUtc) : EndsUtc).ToLocalTime():g}";
    public string Result => Winner.Length > 0 ? $"Winner: {Winner} — {HighestBid:N0} Evo Coins" : $"Seller: {Seller}";
    public int MinimumBid { get; set; }
    public int HighestBid { get; set; }
    public int BidCount { get; set; }
    public string BidCountText => BidCount == 1 ? "1 bid" : $"{BidCount:N0} bids";
    /// <summary>
    /// Counts down to EndsUtc while the auction is open; other statuses show the closing text.
    /// </summary>
    public string TimeLeftText => Status != "Open" ? ClosingText
        : EndsUtc <= DateTimeOffset.UtcNow ? "Bidding closed"
        : $"{(int)(EndsUtc - DateTimeOffset.UtcNow).TotalHours}h {(EndsUtc - DateTimeOffset.UtcNow).Minutes}m left";
    public DateTimeOffset EndsUtc { get; set; }
    public DateTimeOffset? CompletedUtc { get; set; }
    public bool IsSold => Status == "Sold";
    /// <summary>
    /// A sold card stays visible until four hours after CompletedUtc, or EndsUtc when that is null;
    /// e.g. sold at 10:00, it drops off at 14:00. Other statuses are always visible.
    /// </summary>
    public bool IsVisibleOnMarket(DateTimeOffset now) =>
        !IsSold || now < (CompletedUtc ?? EndsUtc).AddHours(4);
    public bool IsMine { get; set; }
    public bool IsLeading { get; set; }
    public bool HasBid { get; set; }
    public string Winner { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class MarketDinosaur
{
    public Guid Id { get; set; }
    public int SlotNumber { get; set; }
    /// <summary>
    /// Slots 7 through 11 shift down by one and slot 6 moves to 11, so stored 6 shows as 11 and 7
    /// as 6; others are unchanged.
    /// </summary>
    public int DisplaySlotNumber => SlotNumber is >= 7 and <= 11
        ? SlotNumber - 1
        : SlotNumber == 6 ? 11 : SlotNumber;
    public string SlotName { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Non-positive slots show only the description; otherwise e.g. "Slot 11 · Name — Description",
    /// omitting a blank name.
    /// </summary>
    public string ChoiceLabel => SlotNumber <= 0
        ? Description
        : $"Slot {DisplaySlotNumber}{(string.IsNullOrWhiteSpace(SlotName) ? "" : $" · {SlotName}")} — {Description}";
}

public sealed record SkinRefundResult(int Balance, string Message);

public sealed class SkinRefundOption
{
    public Guid PurchaseId { get; set; }
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Coins { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
    public string BlockedReason { get; set; } = "";
    /// <summary>
    /// A non-empty BlockedReason goes on its own line above the item, coins and local refund
    /// deadline.
    /// </summary>
    public string Description =>
        $"{(BlockedReason.Length > 0 ? $"{BlockedReason}\n" : "")}" +
        $"{Name} · {Coins:N0} Evo Coins · refundable until {ExpiresUtc.ToLocalTime():g}";
}
