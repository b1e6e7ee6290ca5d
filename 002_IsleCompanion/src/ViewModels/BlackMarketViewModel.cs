/*
 * View model for an auction screen that polls a market board every five seconds through the API
 * service, or through a local demo session when the app is started with --market-demo. Each
 * returned board goes through Apply, which copies balances, paging, dinosaurs and notifications
 * into bindable state, then ApplyFilter rebuilds the visible auction list and restores the
 * selection. Refresh, list, bid and cancel share one IsBusy gate, so only one of them runs at a
 * time. Derived properties have no backing fields, so the partial change hooks raise their
 * notifications by hand.
 */
using System;using System.Collections.Generic;using System.Collections.ObjectModel;using System.Linq;using System.Threading;using System.Threading.Tasks;using Avalonia.Threading;using CommunityToolkit.Mvvm.ComponentModel;using CommunityToolkit.Mvvm.Input;using Evolution.Shared.Contracts;using Evolution.Shared.Market;using IsleCompanion.Models;using IsleCompanion.Services;
namespace IsleCompanion.ViewModels;
public partial class BlackMarketViewModel:ViewModelBase,IDisposable{
/// <summary>
/// The lifetime token is passed to every API call so Dispose can cancel them. The board field keeps
/// the last snapshot so ApplyFilter can re-filter it without a new request.
/// </summary>
private readonly EvolutionApiService api;private readonly CancellationTokenSource lifetime=new();private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(5)};private bool disposed;private MarketBoard board=new();
/// <summary>
/// Read once, when the view model is created.
/// </summary>
public bool IsDemoMode{get;}=Environment.GetCommandLineArgs().Contains("--market-demo");
[ObservableProperty] private int page=1;
[ObservableProperty] private int totalPages=1;
public string PageText=>$"Page {Page} of {TotalPages}";
public bool CanPreviousPage=>!IsBusy&&Page>1;
public bool CanNextPage=>!IsBusy&&Page<TotalPages;
/// <summary>
/// Also reused by the TotalPages and IsBusy hooks, because the paging flags depend on IsBusy as
/// well as Page.
/// </summary>
partial void OnPageChanged(int value){OnPropertyChanged(nameof(PageText));OnPropertyChanged(nameof(CanPreviousPage));OnPropertyChanged(nameof(CanNextPage));}
partial void OnTotalPagesChanged(int value) => OnPageChanged(Page);
/// <summary>
/// Page size is 20. The selected auction's id lets the board return it as SelectedAuction, which
/// ApplyFilter uses when that auction is not in the visible list.
/// </summary>
private MarketQuery Query() => new(Filter,Page,20,SelectedAuction?.Id);
/// <summary>
/// The CanPreviousPage check includes !IsBusy, so the page only moves when RefreshAsync will not
/// reject the call as busy.
/// </summary>
[RelayCommand] private async Task PreviousPageAsync(){if(CanPreviousPage){Page--;await RefreshAsync();}}
[RelayCommand] private async Task NextPageAsync(){if(CanNextPage){Page++;await RefreshAsync();}}
[ObservableProperty] private string status="Loading auctions…";
[ObservableProperty] private int balance;
[ObservableProperty] private long heldCoins;
public string HeldCoinsText => MarketAvailable ? $"{HeldCoins:N0} Evo Coins held in bids" : "Held coins unavailable";
[ObservableProperty] private bool marketAvailable;
[ObservableProperty] private string updatedText="Waiting for current bids…";
[ObservableProperty] private bool isBusy;
[ObservableProperty] private bool isListingOpen;
[ObservableProperty] private string listingMessage="";
[ObservableProperty][NotifyPropertyChangedFor(nameof(HasBidFeedback))] private string bidFeedback="";
public bool ShowCancelControls => SelectedAuction is {Status:"Open",IsMine:true};
/// <summary>
/// The null-forgiving operator holds because ShowCancelControls has already matched a non-null
/// auction. A listing past its end time is not cancellable even while its status still reads
/// "Open".
/// </summary>
public bool CanCancel => MarketAvailable && !IsBusy && ShowCancelControls && SelectedAuction!.EndsUtc>DateTimeOffset.UtcNow;
public bool HasBidFeedback => !string.IsNullOrWhiteSpace(BidFeedback);
public bool ShowBidControls => SelectedAuction is {Status:"Open",IsMine:false};
public bool HasPhoto => !string.IsNullOrEmpty(PhotoBase64);
public bool HasDinosaurs => Dinosaurs.Count>0;
public string InventoryTitle => "Stored dinosaurs";
[ObservableProperty] private string inventoryNotice="Loading your stored dinosaurs…";
public string DescriptionCount=>$"{SellerDescription.Length}/300";
public string TitleCount=>$"{ListingTitle.Length}/80";
/// <summary>
/// Mirrors the form limits: a trimmed title of 1–80 characters with no control characters, a
/// description of up to 300, a duration of 1–24 hours, and a minimum bid that parses to
/// 1–10,000,000. For example, "0", "abc" and "20000000" all disable posting.
/// </summary>
public bool CanPost=>MarketAvailable&&!IsBusy&&SelectedDinosaur is not null&&HasPhoto&&!string.IsNullOrWhiteSpace(ListingTitle)&&ListingTitle.Trim().Length<=80&&!ListingTitle.Trim().Any(char.IsControl)&&SellerDescription.Length<=300&&DurationHours is>= 1 and <=24&&int.TryParse(MinimumBid,out var minimum)&&minimum is>=1 and <=10000000;
public string DinosaurSelectionText => SelectedDinosaur is null ? "Open the dropdown and choose the dinosaur you want to sell." : "Selected: " + SelectedDinosaur.ChoiceLabel;
[ObservableProperty] private string sellerDescription="";
[ObservableProperty] private string listingTitle="";
[ObservableProperty] private string photoBase64="";
[ObservableProperty] private string photoLabel="Photo required — PNG or JPG, up to 8 MB";
[ObservableProperty] private int durationHours=24;
[ObservableProperty] private string minimumBid="100";
[ObservableProperty] private MarketDinosaur? selectedDinosaur;
public string BalanceText => MarketAvailable ? $"{Balance:N0} Evo Coins available" : "Balance unavailable";
public ObservableCollection<AuctionCard> Auctions{get;}=new();
public ObservableCollection<MarketDinosaur> Dinosaurs{get;}=new();
public ObservableCollection<string> Notifications{get;}=new();
[ObservableProperty] private string bidAmount="100";
[ObservableProperty] private string filter="Browse";
public string[] Filters{get;}=new[]{"Browse","My listings","My bids"};
[ObservableProperty] private AuctionCard? selectedAuction;
public bool HasSelectedAuction => SelectedAuction is not null;
/// <summary>
/// Takes the larger of the listing minimum and the highest bid plus one. A minimum of 100 with a
/// highest bid of 250 gives 251. A highest bid of 40 gives 100.
/// </summary>
public int MinimumNextBid => SelectedAuction is null ? 1 : Math.Max(SelectedAuction.MinimumBid,SelectedAuction.HighestBid+1);
/// <summary>
/// Uses the same 10,000,000 ceiling as posting, so bidding is disabled once the next valid bid
/// would exceed it.
/// </summary>
public bool CanBid => MarketAvailable&&!IsBusy&&SelectedAuction is {Status:"Open",IsMine:false}&&SelectedAuction.EndsUtc>DateTimeOffset.UtcNow&&MinimumNextBid<=10000000;
public string SelectedBidSummary => SelectedAuction is null ? "Choose a listing to bid." : $"{SelectedAuction.BidSummary} · Minimum next bid: {MinimumNextBid:N0} Evo Coins";
public string DinosaurHelp=>MarketAvailable?(Dinosaurs.Count==0?"No stored dinosaurs are available to post. Store a dinosaur first; dinosaurs already listed cannot be posted again.":"Select the dinosaur you want to sell. Its saved mutations, growth and Prime status go to the buyer."):"Stored dinosaurs cannot be loaded until Black Market is available on this server. Your storage has not changed.";
/// <summary>
/// First drops auctions that are not visible at the current time, then keeps only the user's own
/// listings, only auctions they have bid on, or, for Browse, the five listed statuses. The previous
/// selection is restored by id. Failing that, the board's SelectedAuction is used when its id
/// matches; otherwise nothing is selected.
/// </summary>
private void ApplyFilter(){var selected=SelectedAuction?.Id;Auctions.Clear();foreach(var auction in board.Auctions.Where(a=>a.IsVisibleOnMarket(DateTimeOffset.UtcNow)).Where(a=>Filter switch{"My listings"=>a.IsMine,"My bids"=>a.HasBid,_=>a.Status is"Open" or "Preparing" or "Delivering" or "Recovery required" or "Sold"}))Auctions.Add(auction);SelectedAuction=Auctions.FirstOrDefault(a=>a.Id==selected)??(board.SelectedAuction?.Id==selected?board.SelectedAuction:null);}
/// <summary>
/// Paging comes from the board rather than from the request. The dinosaur list is rebuilt only when
/// its id and label sequence differs, so the five-second refresh does not reset the user's dropdown
/// choice. ApplyFilter runs last because it reads the board stored here.
/// </summary>
private void Apply(MarketBoard value){InventoryNotice="No stored dinosaurs available to post. Store one first; already-listed dinosaurs cannot be posted again.";board=value;Page=value.Page;TotalPages=value.TotalPages;Balance=value.Balance;HeldCoins=value.HeldCoins;MarketAvailable=true;UpdatedText=$"Bids updated {DateTime.Now:T} · Refreshes every 5 seconds";var selected=SelectedDinosaur?.Id;if(!Dinosaurs.Select(d=>(d.Id,d.ChoiceLabel)).SequenceEqual(value.AvailableDinosaurs.Select(d=>(d.Id,d.ChoiceLabel)))){Dinosaurs.Clear();foreach(var dino in value.AvailableDinosaurs)Dinosaurs.Add(dino);SelectedDinosaur=Dinosaurs.FirstOrDefault(d=>d.Id==selected);}OnPropertyChanged(nameof(DinosaurHelp));OnPropertyChanged(nameof(HasDinosaurs));OnPropertyChanged(nameof(InventoryNotice));OnPropertyChanged(nameof(InventoryTitle));OnPropertyChanged(nameof(CanPost));Notifications.Clear();foreach(var notice in value.Notifications)Notifications.Add(notice);ApplyFilter();}
/// <summary>
/// A filter change starts again at page 1. Demo mode filters the local snapshot, while live mode
/// refetches without awaiting. If that refetch hits a busy refresh, the running refresh's finally
/// block re-issues it.
/// </summary>
partial void OnFilterChanged(string value) {Page=1;if(IsDemoMode)ApplyFilter();else RefreshAsync();}private async void Tick(object? sender,EventArgs e)=>await RefreshAsync();
/// <summary>
/// The timer starts and the first refresh fires without being awaited, so construction returns
/// before any data arrives.
/// </summary>
public BlackMarketViewModel(EvolutionApiService api){this.api=api;timer.Tick+=Tick;timer.Start();RefreshAsync();}
[RelayCommand] private void ResetDemo(){if(IsDemoMode){LocalMarketDemo.Session.Reset();Apply(LocalMarketDemo.Session.Snapshot());Status="Demo reset. You have 5,000 sample coins.";}}
/// <summary>
/// Only runs in live mode while the market is unavailable, filling the dropdown straight from
/// storage. The two calls run concurrently. State is rechecked after the await, because a
/// successful refresh may have applied a board in the meantime. Only dinosaurs with Stored status
/// and 50–100% growth are kept, ordered by displayed slot number. Slot names fall back to empty
/// when storage access fails or has no entry.
/// </summary>
public async Task LoadListingDinosaursAsync(){if(disposed||IsDemoMode||MarketAvailable)return;InventoryNotice="Loading your stored dinosaurs…";var storedTask=api.GetStoredDinosAsync(lifetime.Token);var storageTask=api.GetDinoStorageAccessAsync(lifetime.Token);await Task.WhenAll(storedTask,storageTask);var stored=await storedTask;var storage=await storageTask;if(disposed||MarketAvailable)return;if(stored.Succeeded&&stored.Value is not null){var selected=SelectedDinosaur?.Id;Dinosaurs.Clear();foreach(var d in stored.Value.Where(d=>d.Status==Evolution.Shared.Enums.StoredDinoStatus.Stored&&d.GrowthPercent>=50&&d.GrowthPercent<=100).OrderBy(d=>StorageSlotDisplay.Number(d.SlotNumber)))Dinosaurs.Add(new(){Id=d.Id,SlotNumber=d.SlotNumber,SlotName=storage.Value?.SlotNames.GetValueOrDefault(d.SlotNumber,"")??"",Description=$"{d.DisplayName} · {d.DinosaurType} · {d.GrowthPercent:0.#}% · {(d.IsPrimeElder?"Prime":"Not Prime")}"});SelectedDinosaur=Dinosaurs.FirstOrDefault(d=>d.Id==selected);if(!storage.Succeeded)ListingMessage="Storage loaded, but custom slot names could not be loaded. Reopen to retry.";InventoryNotice="No stored dinosaurs at 50% growth or higher. Store an eligible dinosaur, then reopen this form.";}else InventoryNotice="Could not load storage. Reopen this form to try again, or check Dino Storage.";OnPropertyChanged(nameof(HasDinosaurs));OnPropertyChanged(nameof(CanPost));}
/// <summary>
/// The query is captured before the await. The result is discarded if the filter or page changed
/// while it was in flight. A failure clears MarketAvailable but leaves the last board's figures on
/// screen. Demo mode returns inside the try, so the finally block still clears IsBusy.
/// </summary>
[RelayCommand] public async Task RefreshAsync(){if(disposed||IsBusy)return;IsBusy=true;var requested=Query();try{if(IsDemoMode){Apply(LocalMarketDemo.Session.Snapshot());Status="Demo mode: sample listings and coins. Nothing affects your account.";return;} var result=await api.GetMarketAsync(lifetime.Token,requested);if(disposed||requested.Filter!=Filter||requested.Page!=Page)return;if(result.Succeeded&&result.Value is not null){Apply(result.Value);Status=result.Value.Message;}else{MarketAvailable=false;Status=FriendlyError(result.Error);UpdatedText="Bid updates unavailable. Existing figures may be out of date.";}}finally{if(!disposed){IsBusy=false;if(requested.Filter!=Filter)RefreshAsync();}}}
/// <summary>
/// Checks availability, the title and the photo, in that order, before taking the busy gate. Each
/// request gets a fresh Guid. On success the title, description and photo fields are cleared, while
/// duration and minimum bid are kept.
/// </summary>
public async Task<bool> ListAsync(Guid dino,int minimum){if(disposed||IsBusy)return false;if(!MarketAvailable){ListingMessage="Black Market is not available on this server yet. You can review the form, but cannot post.";return false;}if(string.IsNullOrWhiteSpace(ListingTitle)||ListingTitle.Trim().Length>80||ListingTitle.Trim().Any(char.IsControl)){ListingMessage="Enter a listing title of 1–80 characters on one line.";return false;}if(string.IsNullOrEmpty(PhotoBase64)){ListingMessage="Add a dinosaur photo before posting.";return false;}IsBusy=true;try{if(IsDemoMode){var error=LocalMarketDemo.Session.Post(dino,minimum,PhotoBase64,SellerDescription,DurationHours,ListingTitle.Trim());if(error.Length>0){ListingMessage=error;return false;}Apply(LocalMarketDemo.Session.Snapshot());ListingTitle="";SellerDescription="";PhotoBase64="";PhotoLabel="Photo required — PNG or JPG, up to 8 MB";Status="Demo listing posted. Your real storage has not changed.";return true;}var result=await api.ListMarketAsync(new ListDinosaurRequest(Guid.NewGuid(),dino,minimum,PhotoBase64,SellerDescription,DurationHours,ListingTitle.Trim()),lifetime.Token,Query());if(disposed)return false;if(result.Succeeded&&result.Value is not null){Apply(result.Value);ListingTitle="";SellerDescription="";PhotoBase64="";PhotoLabel="Photo required — PNG or JPG, up to 8 MB";Status="Listing posted. Your dinosaur is reserved until the auction closes.";return true;}ListingMessage=FriendlyError(result.Error);return false;}finally{if(!disposed)IsBusy=false;}}
/// <summary>
/// In demo mode the snapshot is applied even when the bid is refused, so the board stays current.
/// Both refusal and success messages go to BidFeedback rather than Status.
/// </summary>
public async Task BidAsync(Guid auction,int amount){if(disposed||IsBusy)return;IsBusy=true;try{if(IsDemoMode){var error=LocalMarketDemo.Session.Bid(auction,amount);Apply(LocalMarketDemo.Session.Snapshot());BidFeedback=error.Length>0?error:"Demo bid accepted. You are now the leading bidder.";return;}var result=await api.BidMarketAsync(new AuctionBidRequest(Guid.NewGuid(),auction,amount),lifetime.Token,Query());if(disposed)return;if(result.Succeeded&&result.Value is not null){Apply(result.Value);BidFeedback="Bid accepted. Coins and a suitable empty slot are reserved while you lead.";}else BidFeedback=FriendlyError(result.Error);}finally{if(!disposed)IsBusy=false;}}
/// <summary>
/// Unlike bidding, cancelling also requires MarketAvailable before it takes the busy gate.
/// </summary>
public async Task CancelAsync(Guid auction){if(disposed||IsBusy||!MarketAvailable)return;IsBusy=true;try{if(IsDemoMode){var error=LocalMarketDemo.Session.Cancel(auction);Apply(LocalMarketDemo.Session.Snapshot());BidFeedback=error.Length>0?error:"Demo listing cancelled. Dinosaur returned and bid released.";return;}var result=await api.CancelMarketAsync(auction,lifetime.Token,Query());if(disposed)return;if(result.Succeeded&&result.Value is not null){Apply(result.Value);BidFeedback="Listing cancelled. Your dinosaur is back in storage. The bidder's coins and slot are released.";}else BidFeedback=FriendlyError(result.Error);}finally{if(!disposed)IsBusy=false;}}
/// <summary>
/// Every action flag includes !IsBusy, so each one is re-announced when the gate opens or closes.
/// </summary>
partial void OnIsBusyChanged(bool value){OnPageChanged(Page);OnPropertyChanged(nameof(CanCancel));OnPropertyChanged(nameof(CanBid));OnPropertyChanged(nameof(CanPost));}
/// <summary>
/// An error carrying HTTP status 404 is treated as the market being absent on this server (an amount
/// such as "1,404" in a refusal is not). Dispose
/// sets the flag before cancelling, so pending calls see it and skip touching state in their
/// finally blocks.
/// </summary>
private static string FriendlyError(string error)=>error.Contains("HTTP 404",StringComparison.OrdinalIgnoreCase)?"Black Market is not available on this server yet. Posting and bidding will open when the server update is ready.":error;public void Dispose(){disposed=true;timer.Stop();timer.Tick-=Tick;lifetime.Cancel();lifetime.Dispose();}
partial void OnBalanceChanged(int value) =>OnPropertyChanged(nameof(BalanceText));
partial void OnHeldCoinsChanged(long value) =>OnPropertyChanged(nameof(HeldCoinsText));
partial void OnSellerDescriptionChanged(string value) {OnPropertyChanged(nameof(DescriptionCount));OnPropertyChanged(nameof(CanPost));}
partial void OnListingTitleChanged(string value) {OnPropertyChanged(nameof(TitleCount));OnPropertyChanged(nameof(CanPost));}
/// <summary>
/// MarketAvailable feeds the balance texts, the help texts and every action flag.
/// </summary>
partial void OnMarketAvailableChanged(bool value) {OnPropertyChanged(nameof(HeldCoinsText));OnPropertyChanged(nameof(CanCancel));OnPropertyChanged(nameof(BalanceText));OnPropertyChanged(nameof(CanBid));OnPropertyChanged(nameof(DinosaurHelp));OnPropertyChanged(nameof(HasDinosaurs));OnPropertyChanged(nameof(InventoryNotice));OnPropertyChanged(nameof(InventoryTitle));OnPropertyChanged(nameof(CanPost));}
partial void OnSelectedDinosaurChanged(MarketDinosaur? value) {OnPropertyChanged(nameof(CanPost));OnPropertyChanged(nameof(DinosaurSelectionText));}
/// <summary>
/// Holds the id of the last auction whose bid box was reset, so the selection set by each refresh
/// does not count as a new choice.
/// </summary>
private Guid? lastBidSelection;
/// <summary>
/// Feedback is cleared and BidAmount is reset to the minimum next bid only when a different auction
/// is chosen. Reselecting the same id after a refresh keeps the amount the user typed.
/// </summary>
partial void OnSelectedAuctionChanged(AuctionCard? value){OnPropertyChanged(nameof(ShowCancelControls));OnPropertyChanged(nameof(CanCancel));if(value is not null&&lastBidSelection!=value.Id){BidFeedback="";lastBidSelection=value.Id;BidAmount=MinimumNextBid.ToString();}OnPropertyChanged(nameof(ShowBidControls));OnPropertyChanged(nameof(HasSelectedAuction));OnPropertyChanged(nameof(MinimumNextBid));OnPropertyChanged(nameof(SelectedBidSummary));OnPropertyChanged(nameof(CanBid));}
/// <summary>
/// HasPhoto is derived from this string, so posting availability changes with it.
/// </summary>
partial void OnPhotoBase64Changed(string value) {OnPropertyChanged(nameof(HasPhoto));OnPropertyChanged(nameof(CanPost));}
partial void OnDurationHoursChanged(int value) =>OnPropertyChanged(nameof(CanPost));
/// <summary>
/// MinimumBid is kept as text, and CanPost parses it on each evaluation.
/// </summary>
partial void OnMinimumBidChanged(string value) =>OnPropertyChanged(nameof(CanPost));
}
