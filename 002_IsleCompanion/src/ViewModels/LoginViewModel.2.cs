using System;
using System.Diagnostics;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace IsleCompanion.ViewModels;

public partial class LoginViewModel : ViewModelBase, IAsyncDisposable
{
    private readonly MainWindowViewModel? mainVm;
    private readonly Evolution.Shared.Hosting.EvolutionHostClient? hostClient;

    /// <summary>"pending" | "denied" | "error"</summary>
    [ObservableProperty]
    private string status = "pending";

    [ObservableProperty]
    private string statusMessage = "Opening Steam sign-in in your browser...";

    /// <summary>
    /// Owner/mod host app: sign into the Evolution host over the loopback link
    /// (which runs the same Steam OpenID flow) instead of contacting Steam
    /// directly with an embedded Web API key.
    /// </summary>
    public bool IsHostedSignIn => hostClient is not null;

    public LoginViewModel()
    {
    }

    public LoginViewModel(MainWindowViewModel mainVm)
    {
        this.mainVm = mainVm;
    }

    public LoginViewModel(Evolution.Shared.Hosting.EvolutionHostClient hostClient)
    {
        this.hostClient = hostClient;
    }

    /// <summary>
    /// ShowRetryButton is computed from Status, so bindings must be told to re-read it whenever
    /// Status changes.
    /// </summary>
    partial void OnStatusChanged(string value)
    {
        OnPropertyChanged(nameof(ShowRetryButton));
    }

    /// <summary>Retry + cancel buttons, visible only in error state.</summary>
    public bool ShowRetryButton => Status == "error";

    [RelayCommand]
    private void SignInWithSteam() =>
        _ = hostClient is not null ? SignInViaHostAsync() : SignInDirectAsync();

    private async Task SignInViaHostAsync()
    {
        if (hostClient is null)
            return;

        Status = "pending";
        try
        {
            await hostClient.SignInAsync();
            // Status stays pending after the call returns; the outcome arrives elsewhere, so this
            // step never reports success itself.
            Status = "pending";
        }
        catch (Exception ex)
        {
            Status = "error";
            StatusMessage = $"Could not start Steam sign-in: {ex.Message}. You can retry again.";
        }
    }

    private async Task SignInDirectAsync()
    {
        if (mainVm is null)
            return;

        // Reset to the waiting state before each attempt so a retry from the error state hides the
        // retry button again.
        Status = "pending";                     // press → back to normal waiting state
        var cfg = SteamIntegrationConfig.Load();
        var auth = new SteamAuthService(cfg.WebApiKey, cfg.AppId);
        var result = await auth.AuthenticateAsync(cfg.CallbackUrl);

        if (result != null)
        {
            // On success the main view model takes over and this view model stays in the pending
            // state.
            await mainVm.HandleAuthSuccess(result);
            return;
        }
        // Cancelled / denied / timed out → quiet retryable state, not a wall.
        Status = "error";
        StatusMessage = "Sign in with Steam again when you're ready.";
    }

    [RelayCommand] private void Cancel() => SteamAuthService.CancelCurrentSignIn();

    [RelayCommand]
    private Task RetryAsync() =>
        hostClient is not null ? SignInViaHostAsync() : SignInDirectAsync();

    [RelayCommand]
    private void OpenSupportEmail() =>
        Process.Start(new ProcessStartInfo("mailto:support@isle-companion.example") { UseShellExecute = true });

    /// <summary>
    /// Waits at most three seconds for the host client to dispose; if that takes longer, the
    /// dispose keeps running on the pool and is abandoned.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Bound the cleanup so shutdown can never hang even if the transport
        // is wedged.
        await Task.WhenAny(
            Task.Run(() => hostClient?.Dispose()),
            Task.Delay(TimeSpan.FromSeconds(3)));
        GC.SuppressFinalize(this);
    }
}
