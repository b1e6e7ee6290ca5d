// Stand-in for the Evolution Companion backend: opaque bearer tokens and the authorization policies the app's routes need.
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Evolution.Shared.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace EvolutionApi;

public sealed partial class StandInState
{
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Issued tokens: token → (Steam id, expiry). Runtime only.
    /// </summary>
    public readonly Dictionary<string, (string SteamId, DateTimeOffset ExpiresAtUtc)> AccessTokens = [];
    public readonly Dictionary<string, (string SteamId, DateTimeOffset ExpiresAtUtc)> RefreshTokens = [];

    /// <summary>
    /// Opens a session for the account: a new access token and refresh token.
    /// </summary>
    public LoginResponse IssueSession(StandInAccount account)
    {
        var now = DateTimeOffset.UtcNow;
        var response = new LoginResponse
        {
            AccessToken = NewToken(),
            ExpiresAtUtc = now + AccessTokenLifetime,
            RefreshToken = NewToken(),
            RefreshTokenExpiresAtUtc = now + RefreshTokenLifetime,
            Username = account.Username,
            SteamId = account.SteamId,
            Role = account.Role
        };
        lock (Sync)
        {
            AccessTokens[response.AccessToken] = (account.SteamId, response.ExpiresAtUtc);
            RefreshTokens[response.RefreshToken] = (account.SteamId, response.RefreshTokenExpiresAtUtc);
        }
        return response;
    }

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}

public static class StandInAuth
{
    public const string SchemeName = "Bearer";
    public const string CanControlServerClaim = "can_control_server";

    /// <summary>
    /// Every route needs a signed-in caller unless it says AllowAnonymous; roles through the policies named in
    /// <see cref="AuthorizationPolicies"/>.
    /// </summary>
    public static IServiceCollection AddStandInAuth(this IServiceCollection services)
    {
        services.AddAuthentication(SchemeName).AddScheme<AuthenticationSchemeOptions, BearerTokenHandler>(SchemeName, null);
        services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new Microsoft.AspNetCore.Authorization.AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build())
            .AddPolicy(AuthorizationPolicies.StaffOnly, policy => policy.RequireRole(AuthorizationPolicies.StaffRoles))
            .AddPolicy(AuthorizationPolicies.AdminOnly, policy => policy.RequireRole(AuthorizationPolicies.AdminRoles))
            .AddPolicy(AuthorizationPolicies.OwnerOnly, policy => policy.RequireRole(AuthorizationPolicies.OwnerRoles))
            .AddPolicy(AuthorizationPolicies.ManageServerControls, policy => policy.RequireRole(AuthorizationPolicies.OwnerRoles))
            .AddPolicy(AuthorizationPolicies.ServerControls, policy => policy.RequireAssertion(context =>
                context.User.IsInRole(nameof(UserRole.Owner)) || context.User.HasClaim(CanControlServerClaim, "true")))
            .AddPolicy(AuthorizationPolicies.SkinManagement, policy => policy.RequireAssertion(context =>
            {
                var steamId = context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "";
                var role = Enum.Parse<UserRole>(context.User.FindFirstValue(ClaimTypes.Role) ?? nameof(UserRole.Player));
                return SkinManagementAccess.HasFullSkinAccess(steamId, role) || StreamerSkinAccess.IsDelegatedAdmin(steamId, role);
            }));
        return services;
    }

    /// <summary>
    /// The signed-in caller's account (only on routes that need a signed-in caller).
    /// </summary>
    public static StandInAccount Caller(this HttpContext http) =>
        http.RequestServices.GetRequiredService<StandInState>().FindAccount(http.User.FindFirstValue(ClaimTypes.NameIdentifier))
        ?? throw new InvalidOperationException("The route has no signed-in caller.");

    /// <summary>
    /// Checks an opaque access token against the issued ones; the claims carry the account's role as it is now.
    /// </summary>
    private sealed class BearerTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, StandInState state)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = Request.Headers.Authorization.ToString();
            if (!header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }

            StandInAccount? account;
            lock (state.Sync)
            {
                account = state.AccessTokens.TryGetValue(header[(SchemeName.Length + 1)..].Trim(), out var token) && token.ExpiresAtUtc > DateTimeOffset.UtcNow
                    ? state.FindAccount(token.SteamId)
                    : null;
            }
            if (account is null)
            {
                return Task.FromResult(AuthenticateResult.Fail("Unknown or expired access token."));
            }

            Claim[] claims =
            [
                new(ClaimTypes.NameIdentifier, account.SteamId),
                new(ClaimTypes.Name, account.Username),
                new(ClaimTypes.Role, account.Role.ToString()),
                new(CanControlServerClaim, account.CanControlServer ? "true" : "false")
            ];
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName)));
        }
    }
}
