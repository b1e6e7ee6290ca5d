/*
 * Backs the sign-in screen. Steam sign-in is started through the Steam service and continues in
 * the browser, while a hidden staff form signs in with a username and password through the
 * authentication service. IsBusy stops a staff login from overlapping a second one or a Steam
 * start. A successful staff login is reported to the view through StaffLoginSucceeded, and Status
 * controls whether the retry and cancel buttons show.
 */
namespace IsleCompanion.ViewModels
{
    using System.Threading.Tasks;

    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    using Evolution.Shared.Auth;

    using System;
    using System.Diagnostics;

    using IsleCompanion.Services;

    public partial class LoginViewModel : ViewModelBase
    {
        private readonly AuthenticationService _authenticationService;
        private readonly SteamAuthenticationService _steamAuthenticationService;

        [ObservableProperty]
        private string _username = string.Empty;

        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private string _statusMessage = "Sign in with Steam to continue.";

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private bool _isStaffLoginVisible;

        /// <summary>"pending" | "denied" | "error"</summary>
        [ObservableProperty]
        private string status = "pending";

        public event EventHandler? SteamLoginRequested;
        public event EventHandler? StaffLoginSucceeded;

        public LoginViewModel(
            AuthenticationService authenticationService,
            SteamAuthenticationService steamAuthenticationService)
        {
            this._authenticationService = authenticationService;
            this._steamAuthenticationService = steamAuthenticationService;
        }

        [RelayCommand]
        private void SignInWithSteam()
        {
            // Ignored while a staff login is in flight.
            if (this.IsBusy)
            {
                return;
            }

            this._steamAuthenticationService.StartLogin();
            this.StatusMessage = "Opening Steam sign-in in your browser...";
        }

        /// <summary>
        /// ShowRetryButton is computed from Status, so its change must be raised by hand.
        /// </summary>
        partial void OnStatusChanged(string value)
        {
            OnPropertyChanged(nameof(ShowRetryButton));
        }

        /// <summary>Retry + cancel buttons, visible only in error state.</summary>
        public bool ShowRetryButton => Status == "error";

        /// <summary>
        /// Retry starts a fresh Steam sign-in in the same way as the first attempt.
        /// </summary>
        [RelayCommand]
        private void Retry() => this.SignInWithSteam();

        [RelayCommand]
        private void OpenSupportEmail() =>
            Process.Start(new ProcessStartInfo("mailto:support@isle-companion.example") { UseShellExecute = true });

        [RelayCommand]
        private void ShowStaffLogin()
        {
            this.IsStaffLoginVisible = true;
            this.StatusMessage = "Staff members can sign in below.";
        }

        [RelayCommand]
        private void CancelStaffLogin()
        {
            // Typed credentials are cleared whenever the form is hidden.
            this.Username = string.Empty;
            this.Password = string.Empty;
            this.IsStaffLoginVisible = false;
            this.StatusMessage = "Sign in with Steam to continue.";
        }

        [RelayCommand]
        private async Task LoginAsync()
        {
            // Prevents a second login while one is still waiting on the server.
            if (this.IsBusy)
            {
                return;
            }

            this.IsBusy = true;
            this.StatusMessage = "Signing in...";

            try
            {
                var result = await this._authenticationService.LoginAsync(this.Username, this.Password);

                if (!result.Succeeded)
                {
                    // Falls back to a generic message when the service supplies none.
                    this.StatusMessage = result.ErrorMessage ?? "Login failed.";
                    return;
                }

                // A successful login without a response or with the player role is rejected, since
                // this path is for staff only.
                if (result.Response == null || result.Response.Role == UserRole.Player)
                {
                    this.StatusMessage = "This sign-in is restricted to staff accounts.";
                    return;
                }

                // The password is cleared only on success; after a failure it stays so the user
                // can correct it and resend.
                this.Password = string.Empty;
                this.StatusMessage =
                    $"Signed in as {result.Response.Username} " +
                    $"({result.Response.Role}).";
                // Raised last, after the message is set, so handlers see the final state.
                this.StaffLoginSucceeded?.Invoke(this, EventArgs.Empty);
            }
            finally
            {
                // Reset in finally so that an exception from the service does not leave IsBusy
                // stuck true and block further sign-ins.
                this.IsBusy = false;
            }
        }
    }
}
