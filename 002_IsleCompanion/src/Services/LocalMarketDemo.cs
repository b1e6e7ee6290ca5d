/*
 * Holds an in-memory sample market so the market features can be exercised on local data only.
 * Reset builds a fixed board with four auctions, one dinosaur ready to list and one notification.
 * Cancel, Bid and Post then change that board in place, returning an empty string on success or a
 * message for the user otherwise. Snapshot hands out a deep copy, so callers see changes only
 * through later snapshots. Dinosaurs that Post takes off the available list are remembered by
 * auction id so Cancel can give the same one back.
 */
using System.Linq;
using System.Text.Json;
using Evolution.Shared.Market;

namespace IsleCompanion.Services;

internal sealed class LocalMarketDemo
{
    /// <summary>
    /// Process-wide instance; none of the members below take a lock.
    /// </summary>
    internal static LocalMarketDemo Session { get; } = new();
    /// <summary>
    /// Replaced wholesale by Reset; every other method mutates it in place.
    /// </summary>
    private MarketBoard board = new();
    /// <summary>
    /// Maps an auction id created by Post to the dinosaur it removed from AvailableDinosaurs, so
    /// Cancel can restore that exact entry.
    /// </summary>
    private readonly Dictionary<Guid, MarketDinosaur> postedDinosaurs = [];

    internal LocalMarketDemo() => Reset();

    internal void Reset()
    {
        // Cleared first so that no mapping points at an auction on the board being replaced.
        postedDinosaurs.Clear();
        string photoFile = Path.Combine(AppContext.BaseDirectory, "market-demo-photo.png");
        // If the image file is absent, the sample cards carry no photo data.
        string photo = File.Exists(photoFile) ? Convert.ToBase64String(File.ReadAllBytes(photoFile)) : "";
        // Local factory for sample cards: hours is relative to now, so a negative value gives an
        // auction that has already ended, and BidCount is 1 only when the highest bid is above
        // zero.
        AuctionCard Card(string seller, decimal growth, int minimum, int highest, string leader, int hours) =>
            new()
            {
                Id = Guid.NewGuid(), Dinosaur = "Tyrannosaurus", Species = "Tyrannosaurus", Seller = seller, GrowthPercent = growth,
                Gender = "Male", IsPrime = true, Details = $"Tyrannosaurus · Male · {growth}% · Prime",
                SellerDescription = "Sample listing for reviewing the market. Photo and dinosaur attributes are examples.",
                PhotoBase64 = photo,
                MinimumBid = minimum, HighestBid = highest, BidCount = highest > 0 ? 1 : 0, LeadBidder = leader, EndsUtc = DateTimeOffset.UtcNow.AddHours(hours),
                Status = "Open", MutationSlots = "1=Reinforced Tendons,2=Reniculate Kidneys,3=None,4=Efficient Digestion",
                ParentMutationSlots = "1=Efficient Digestion,2=None,3=None,4=None", ElderMutationSlotsA = "1=None,2=None,3=None,4=None",
                ElderMutationSlotsB = "1=None,2=None,3=None,4=None"
            };
        // The user's own open listing, where another bidder leads at 450.
        AuctionCard mine = Card("You (demo)", 90, 400, 450, "Fern", 12); mine.IsMine = true;
        // An hours value of -1 puts the end an hour in the past; the next line turns it into a
        // sale the demo user won at 1200.
        AuctionCard won = Card("Ash", 100, 600, 1200, "You (demo)", -1);
        won.Status = "Sold"; won.CompletedUtc = DateTimeOffset.UtcNow.AddHours(-1); won.Winner = "You (demo)"; won.IsLeading = true; won.HasBid = true;
        // Fresh board: 5000 coins, the four cards in display order, one dinosaur ready to post and
        // a single notification.
        board = new() { Balance = 5000, Message = "Demo mode: sample listings and coins. Nothing affects your account.", Auctions =
        [
            Card("River", 85, 500, 850, "RiverKing", 8), won, Card("Mavis", 65, 200, 0, "", 24), mine
        ], AvailableDinosaurs = [new() { Id = Guid.NewGuid(), SlotNumber = 7, SlotName = "Demo river hunter", Description = "Tyrannosaurus · Male · 85% · Prime" }],
            Notifications = ["Demo: you won a sample Rex for 1,200 coins. No actual dinosaur was transferred."] };
    }

    /// <summary>
    /// The JSON round trip produces a copy that callers cannot use to change the live board.
    /// </summary>
    internal MarketBoard Snapshot()
    {
        // HeldCoins is recomputed on every snapshot rather than kept up to date by Bid. It counts
        // the highest bids on open auctions the user leads, so leading two at 850 and 300 gives
        // 1150. The sum runs in long so that many large bids cannot overflow int.
        board.HeldCoins = board.Auctions.Where(a => a.Status == "Open" && a.IsLeading).Sum(a => (long)a.HighestBid);
        return JsonSerializer.Deserialize<MarketBoard>(JsonSerializer.Serialize(board))!;
    }

    internal string Cancel(Guid id)
    {
        AuctionCard? auction = board.Auctions.FirstOrDefault(x => x.Id == id);
        // The pattern also fails on null, so unknown ids get the same message.
        if (auction is not { IsMine: true }) return "Only the seller can cancel this listing.";
        // Cancelling a second time succeeds quietly instead of reporting an error.
        if (auction.Status == "Cancelled") return "";
        // The time check is needed because the status stays Open after the end time passes;
        // nothing here closes auctions.
        if (auction.Status != "Open" || auction.EndsUtc <= DateTimeOffset.UtcNow) return "This auction has already closed.";
        auction.Status = "Cancelled"; auction.CompletedUtc = DateTimeOffset.UtcNow;
        // Listings made by Post get their original dinosaur back. The preset card from Reset has
        // no entry here, so a placeholder dinosaur is created for it.
        if (postedDinosaurs.Remove(id, out var dinosaur)) board.AvailableDinosaurs.Add(dinosaur);
        else board.AvailableDinosaurs.Add(new MarketDinosaur { Id = Guid.NewGuid(), SlotNumber = 1, SlotName = "Demo seller", Description = $"{auction.Species} · {auction.GrowthPercent}% · Prime" });
        return "";
    }

    internal string Bid(Guid id, int amount)
    {
        AuctionCard? auction = board.Auctions.FirstOrDefault(x => x.Id == id);
        // The user cannot bid on their own listing, or on one that is closed or past its end time.
        if (auction is null || auction.IsMine || auction.Status != "Open" || auction.EndsUtc <= DateTimeOffset.UtcNow)
            return "This demo listing cannot accept bids.";
        // The floor is the larger of the minimum and one above the current high. For the River
        // card (minimum 500, high 850), the lowest accepted bid is 851.
        if (amount < Math.Max(auction.MinimumBid, auction.HighestBid + 1) || amount > 10_000_000)
            return "Enter a bid at or above the minimum.";
        // Raising one's own lead charges only the difference: leading at 850 and bidding 900 costs
        // 50. Otherwise the whole amount is charged.
        int charge = amount - (auction.IsLeading ? auction.HighestBid : 0);
        // A rejected bid leaves both the balance and the auction untouched.
        if (charge > board.Balance) return "Not enough demo coins. Reset the demo to start again.";
        board.Balance -= charge; auction.HighestBid = amount; auction.BidCount++; auction.LeadBidder = "You (demo)"; auction.IsLeading = true; auction.HasBid = true;
        // Newest notifications go to the front.
        board.Notifications.Insert(0, $"Demo: you lead {auction.Dinosaur} at {amount:N0} coins.");
        return "";
    }

    internal string Post(Guid id, int minimum, string photo, string description, int hours, string title = "")
    {
        MarketDinosaur? dinosaur = board.AvailableDinosaurs.FirstOrDefault(x => x.Id == id);
        // The title is checked after trimming and may not contain control characters such as line
        // breaks; it is the only optional field.
        if (title.Trim().Length > 80 || title.Trim().Any(char.IsControl))
            return "Keep the title to 80 characters on one line.";
        // Requires a minimum of 1 to 10,000,000 coins, 1 to 24 hours, a description of at most 300
        // characters and a non-empty photo. A null dinosaur means the id was not on the available
        // list.
        if (dinosaur is null || minimum is < 1 or > 10_000_000 || hours is < 1 or > 24 || description.Length > 300 || string.IsNullOrEmpty(photo))
            return "Choose a demo dinosaur, photo, valid bid and duration.";
        // The dinosaur leaves the available list while it is listed.
        board.AvailableDinosaurs.Remove(dinosaur);
        // New listings go to the front. Species, growth and mutations are fixed sample values, not
        // taken from the chosen dinosaur.
        board.Auctions.Insert(0, new AuctionCard
        {
            Id = Guid.NewGuid(), Dinosaur = "Tyrannosaurus", Species = "Tyrannosaurus", Seller = "You (demo)", ListingTitle = title.Trim(),
            PhotoBase64 = photo, SellerDescription = description, GrowthPercent = 85, Gender = "Male", IsPrime = true,
            Details = "Tyrannosaurus · Male · 85% · Prime", MinimumBid = minimum, IsMine = true,
            EndsUtc = DateTimeOffset.UtcNow.AddHours(hours), Status = "Open", MutationSlots = "1=Reinforced Tendons,2=None,3=None,4=None"
        });
        // Relies on the insert above having put the new card at index 0.
        postedDinosaurs[board.Auctions[0].Id] = dinosaur;
        board.Notifications.Insert(0, "Demo listing posted. Real storage is unchanged.");
        return "";
    }
}
