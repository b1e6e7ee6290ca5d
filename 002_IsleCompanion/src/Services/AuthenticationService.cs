using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Evolution.Shared.Auth;

namespace IsleCompanion.Services;

public sealed class AuthenticationResult
{
    public bool Succeeded { get; init; }
    public string? ErrorMessage { get; init; }
    public LoginResponse? Response { get; init; }
}

/// <summary>
/// The staff sign-in with a user name and password.
/// </summary>
public sealed class AuthenticationService(HttpClient httpClient, AuthSession authSession, SessionStorageService sessionStorage)
{
    /// <summary>
    /// A refusal carries the backend's own message. A staff account's session is applied to the
    /// session, the Bearer header and storage; a player's is only returned, since this path is for staff.
    /// </summary>
    public async Task<AuthenticationResult> LoginAsync(string username, string password)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync("api/auth/login", new LoginRequest { Username = username, Password = password }, EvolutionApiService.Json);
            if (!response.IsSuccessStatusCode)
                return new AuthenticationResult { ErrorMessage = EvolutionApiService.ErrorText(response.StatusCode, await response.Content.ReadAsStringAsync(), withStatus: false) };
            var session = await response.Content.ReadFromJsonAsync<LoginResponse>(EvolutionApiService.Json);
            if (session is null) return new AuthenticationResult { ErrorMessage = "The server sent an empty reply." };
            if (session.Role > UserRole.Player) await ApplyAsync(httpClient, authSession, sessionStorage, session);
            return new AuthenticationResult { Succeeded = true, Response = session };
        }
        catch (Exception exception)
        {
            return new AuthenticationResult { ErrorMessage = "Sign-in failed: " + exception.Message };
        }
    }

    /// <summary>
    /// Memory and the header first, then storage, so a storage failure still leaves the app signed in.
    /// </summary>
    internal static async Task ApplyAsync(HttpClient httpClient, AuthSession authSession, SessionStorageService sessionStorage, LoginResponse session)
    {
        authSession.SetSession(session);
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        await sessionStorage.SaveAsync(session);
    }

    internal static async Task ClearAsync(HttpClient httpClient, AuthSession authSession, SessionStorageService sessionStorage)
    {
        authSession.Clear();
        httpClient.DefaultRequestHeaders.Authorization = null;
        await sessionStorage.ClearAsync();
    }
}
