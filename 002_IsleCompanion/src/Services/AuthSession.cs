using Evolution.Shared.Auth;

namespace IsleCompanion.Services;

/// <summary>
/// The signed-in account as the backend last described it. Without a session every value is empty
/// and the role is Player.
/// </summary>
public sealed class AuthSession
{
    private LoginResponse? _current;

    /// <summary>
    /// Raised when the role changes, including on sign-out; may fire off the UI thread.
    /// </summary>
    public event EventHandler? PermissionsChanged;

    public string AccessToken => _current?.AccessToken ?? string.Empty;
    public DateTimeOffset ExpiresAtUtc => _current?.ExpiresAtUtc ?? DateTimeOffset.MinValue;
    public string RefreshToken => _current?.RefreshToken ?? string.Empty;
    public string Username => _current?.Username ?? string.Empty;
    public string SteamId => _current?.SteamId ?? string.Empty;
    public UserRole Role => _current?.Role ?? UserRole.Player;
    public bool IsAdmin => Role is UserRole.Admin or UserRole.Owner;
    public bool IsAuthenticated => AccessToken.Length > 0 && ExpiresAtUtc > DateTimeOffset.UtcNow;
    public bool HasValidRefreshToken => RefreshToken.Length > 0 && _current!.RefreshTokenExpiresAtUtc > DateTimeOffset.UtcNow;

    public void SetSession(LoginResponse session) => Replace(session);

    public void Clear() => Replace(null);

    private void Replace(LoginResponse? session)
    {
        var previousRole = Role;
        _current = session;
        if (Role != previousRole) PermissionsChanged?.Invoke(this, EventArgs.Empty);
    }
}
