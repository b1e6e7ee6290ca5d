/*
 * Builds an owner screen with two lists: Steam user rows with role and server-control buttons, and
 * Admin Skin rows that lock a non-animated skin to one admin. On load it fetches users first, then
 * fetches admin skins only if the view model reports CanManageAllSkins. Each list is rebuilt by
 * its own reload method. That method clears the panel, awaits the API and adds one bordered row
 * per record. Row buttons call the API and, on success, trigger reloads. Both reloads reassign the
 * shared _users field before reading it, so neither depends on what the other left there.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Evolution.Shared.Auth;
using Evolution.Shared.Skins;
using IsleCompanion.Services;
using IsleCompanion.ViewModels;
 
namespace IsleCompanion.Views;
 
public partial class OwnerManagementView : UserControl
{
    /// <summary>
    /// Holds the last user list fetched by either reload; starts empty rather than null.
    /// </summary>
    private IReadOnlyList<OwnerSteamUserRecord> _users = Array.Empty<OwnerSteamUserRecord>();
 
    public OwnerManagementView()
    {
        InitializeComponent();
        // The order is fixed here: users, then admin skins. If DataContext is not an
        // OwnerManagementViewModel when the control loads, nothing is fetched until a Refresh
        // button is pressed.
        Loaded += async (_, _) =>
        {
            await ReloadAsync();
            if (DataContext is OwnerManagementViewModel viewModel && viewModel.CanManageAllSkins)
                await ReloadAdminSkinsAsync();
        };
    }

    /// <summary>
    /// async void is required by the Click event signature; the reload task is awaited here and not
    /// stored anywhere else.
    /// </summary>
    private async void Refresh_Click(object? sender, RoutedEventArgs e) => await ReloadAsync();
    private async void RefreshAdminSkins_Click(object? sender, RoutedEventArgs e) => await ReloadAdminSkinsAsync();

    private async Task ReloadAsync()
    {
        // Without the view model there is no Api to call, so the panel and status are left
        // untouched.
        if (DataContext is not OwnerManagementViewModel vm)
            return;
 
        StatusText.Text = "Loading Steam users...";
        UsersPanel.Children.Clear();
        _users = await vm.Api.GetOwnerUsersAsync();
 
        // The count drives the wording; for example 1 gives "1 Steam user registered." and 3 gives
        // "3 Steam users registered.".
        StatusText.Text = _users.Count == 0
            ? "No Steam users were returned."
            : $"{_users.Count} Steam user{(_users.Count == 1 ? "" : "s")} registered.";
 
        // Cleared again: a reload that overlapped this one may have added its rows meanwhile.
        UsersPanel.Children.Clear();
        foreach (var user in _users)
            UsersPanel.Children.Add(CreateUserRow(vm, user));
    }


    /// <summary>
    /// ComboBox item for the admin picker; with no item template, ToString supplies the visible
    /// text, such as name then Steam ID separated by a bullet.
    /// </summary>
    private sealed record AdminUserChoice(string SteamId, string Username)
    {
        public override string ToString() => $"{Username}  •  {SteamId}";
    }

    /// <summary>
    /// Fetches users again so the picker reflects current roles. It keeps only Admin-role accounts,
    /// sorted by username. On an API failure the error replaces the status and the panel stays
    /// empty because it was cleared above.
    /// </summary>
    private async Task ReloadAdminSkinsAsync()
    {
        if (DataContext is not OwnerManagementViewModel vm) return;
        AdminSkinStatusText.Text = "Loading Admin Skins...";
        AdminSkinsPanel.Children.Clear();
        _users = await vm.Api.GetOwnerUsersAsync();
        var admins = _users.Where(user => user.Role == UserRole.Admin).OrderBy(user => user.Username)
            .Select(user => new AdminUserChoice(user.SteamId, user.Username)).ToList();
        var result = await vm.Api.GetOwnerAdminSkinsAsync();
        if (!result.Succeeded || result.Value is null)
        {
            AdminSkinStatusText.Text = result.Error;
            return;
        }
        // Animated skins are filtered out, so they never appear here even if the API returns them.
        var adminSkins = result.Value.Where(skin => !skin.Skin.IsAnimated).ToArray();
        if (adminSkins.Length == 0)
        {
            AdminSkinStatusText.Text = "No Admin Skins exist yet. Create one in Owner Hub → Manage Catalog, then return here to assign it.";
            return;
        }
        // When no admins exist the rows are still listed, but each row's Assign button is disabled
        // because the picker list is empty.
        AdminSkinStatusText.Text = admins.Count == 0
            ? "Admin Skins are ready, but no Steam user currently has the Admin role."
            : $"{adminSkins.Length} Admin Skin{(adminSkins.Length == 1 ? "" : "s")} available for assignment.";
        // Cleared a second time for the same reason as in ReloadAsync: an overlapping reload may
        // have added rows during the awaits.
        AdminSkinsPanel.Children.Clear();
        foreach (var item in adminSkins) AdminSkinsPanel.Children.Add(CreateAdminSkinRow(vm, item, admins));
    }

    private Control CreateAdminSkinRow(OwnerManagementViewModel vm, OwnerAdminSkinRecord record,
        IReadOnlyList<AdminUserChoice> admins)
    {
        // A null, empty or whitespace Steam ID counts as unassigned; the same test disables Remove
        // Assignment below.
        var assignment = string.IsNullOrWhiteSpace(record.AssignedAdminSteamId)
            ? "Unassigned — only Owners can issue this skin" : $"Assigned to {record.AssignedAdminUsername} • {record.AssignedAdminSteamId}";
        var summary = new TextBlock { Text = $"{record.Skin.Name}\nADMIN SKIN  •  {assignment}" };
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

        // Preselects the current assignee by exact ordinal Steam ID match. The selection stays
        // empty if the skin is unassigned or the assignee no longer holds the Admin role.
        var adminPicker = new ComboBox {
            Width = 230, ItemsSource = admins, PlaceholderText = "Choose an admin",
            SelectedItem = admins.FirstOrDefault(admin => string.Equals(admin.SteamId, record.AssignedAdminSteamId, StringComparison.Ordinal))
        };
        var assign = new Button { Content = "Assign", IsEnabled = admins.Count > 0 };
        var clear = new Button { Content = "Remove Assignment", IsEnabled = !string.IsNullOrWhiteSpace(record.AssignedAdminSteamId) };
        // Only a successful assignment reloads the list; on failure the API error stays in the
        // status and the row keeps its previous picker state.
        assign.Click += async (_, _) => {
            if (adminPicker.SelectedItem is not AdminUserChoice selected)
            {
                AdminSkinStatusText.Text = "Choose an admin before assigning the skin."; return;
            }
            AdminSkinStatusText.Text = $"Assigning {record.Skin.Name} to {selected.Username}...";
            var assigned = await vm.Api.AssignOwnerAdminSkinAsync(record.Skin.ItemId, selected.SteamId);
            AdminSkinStatusText.Text = assigned.Succeeded ? $"{record.Skin.Name} is now locked to {selected.Username}." : assigned.Error;
            if (assigned.Succeeded) await ReloadAdminSkinsAsync();
        };
        // Clears the lock through the API; as with Assign, the list is rebuilt only on success.
        clear.Click += async (_, _) => {
            AdminSkinStatusText.Text = $"Removing the assignment from {record.Skin.Name}...";
            var cleared = await vm.Api.ClearOwnerAdminSkinAsync(record.Skin.ItemId);
            AdminSkinStatusText.Text = cleared.Succeeded ? $"{record.Skin.Name} is unassigned. Only Owners can issue it." : cleared.Error;
            if (cleared.Succeeded) await ReloadAdminSkinsAsync();
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(adminPicker);
        actions.Children.Add(assign);
        actions.Children.Add(clear);
        // The summary fills the star column and the action buttons take the auto-sized right
        // column; CreateUserRow uses the same layout.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(summary);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return CreateBorder(row);
    }

    private Control CreateUserRow(OwnerManagementViewModel vm, OwnerSteamUserRecord user)
    {
        var identity = new TextBlock
        {
            Text = $"{user.Username}\nSteam ID: {user.SteamId}",
            VerticalAlignment = VerticalAlignment.Center
        };
        var role = new TextBlock
        {
            Text = user.Role.ToString(), Width = 85,
            VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold
        };
 
        // Make Admin is enabled only for Players and Make Player only for Admins, each also
        // requiring CanChangeRole; the Owner branch below overrides both.
        var makeAdmin = new Button { Content = "Make Admin", IsEnabled = user.CanChangeRole && user.Role == UserRole.Player };
        var makePlayer = new Button { Content = "Make Player", IsEnabled = user.CanChangeRole && user.Role == UserRole.Admin };
        makeAdmin.Click += async (_, _) => await ChangeRoleAsync(vm, user, UserRole.Admin);
        makePlayer.Click += async (_, _) => await ChangeRoleAsync(vm, user, UserRole.Player);
 
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(role);
        actions.Children.Add(makeAdmin);
        actions.Children.Add(makePlayer);
        // Offered only when the server says this account may be made an owner and it is not one
        // already. The confirmation needs a Window host, so without one the click does nothing.
        if (user.CanAssignOwner && user.Role != UserRole.Owner)
        {
            var makeOwner = new Button { Content = "Make Co-owner" };
            makeOwner.Click += async (_, _) =>
            {
                if (TopLevel.GetTopLevel(this) is not Window window)
                    return;

                var accepted = await new CommerceConfirmWindow(
                    "Appoint co-owner?",
                    $"{user.Username}\n{user.SteamId}\n\n" +
                    "Grants Owner Hub access. They may manage Admin accounts, but cannot change you, themselves or other owners. Full skin management remains restricted to Rowan and Ellis.").ShowDialog<bool>(window);

                if (accepted)
                    await ChangeRoleAsync(vm, user, UserRole.Owner);
            };
            actions.Children.Add(makeOwner);
        }

        if (user.Role == UserRole.Admin)
        {
            // The label and the request both come from the CanControlServer value captured when
            // the row was built: true sends false and reads Revoke.
            var access = new Button { Content = user.CanControlServer ? "Revoke Server Controls" : "Grant Server Controls" };
            ToolTip.SetTip(access, "Allows all six game settings and confirmed server restarts. Does not grant other Owner tools.");
            access.Click += async (_, _) =>
            {
                // Disabled for the duration of the call; on success the reload replaces the whole
                // row, so re-enabling is only needed on failure.
                access.IsEnabled = false;
                var result = await vm.Api.SetServerControlAccessAsync(user.SteamId, !user.CanControlServer);
                if (result.Succeeded)
                {
                    await ReloadAsync();
                    // Written after the reload because ReloadAsync overwrites StatusText with the
                    // user count. The captured old flag picks the message, so a value of true
                    // reports a revoke.
                    StatusText.Text = user.CanControlServer
                        ? $"Server Controls revoked for {user.Username}."
                        : $"Server Controls granted to {user.Username}. They can refresh permissions in Admin Hub.";
                }
                else
                {
                    StatusText.Text = result.Error;
                    access.IsEnabled = true;
                }
            };
            actions.Children.Add(access);
        }
        if (user.Role == UserRole.Owner)
        {
            // A primary owner row hides Make Admin entirely. Other owners see it only with
            // CanChangeRole, and that change still goes through the owner confirmation in
            // ChangeRoleAsync.
            makeAdmin.IsVisible = user.CanChangeRole && !user.IsPrimaryOwner;
            makeAdmin.IsEnabled = user.CanChangeRole && !user.IsPrimaryOwner;
            makePlayer.IsVisible = false;
            role.Text = user.IsPrimaryOwner ? "Primary Owner (protected)" : "Co-owner";
            role.Width = user.IsPrimaryOwner ? 180 : 140;

            // Hidden screenshot preview: show the targeted co-owner with the
            // released Remove Owner action while still performing nothing.
            var previewRemoval = Environment.GetCommandLineArgs().Contains("--owner-access-preview") &&
                user.SteamId == "76561190000000001";
            // The removal button appears when the role may change, or in preview mode for one
            // fixed Steam ID. The preview path only shows a dialog and sets status; it never calls
            // the API.
            if (user.CanChangeRole || previewRemoval)
            {
                role.Text = previewRemoval ? "Owner · preview" : "Owner";
                var removeOwner = new Button { Content = "Remove Owner access" };
                removeOwner.Click += async (_, _) =>
                {
                    // The finally block re-enables the button after the early preview return, a
                    // cancelled dialog or a thrown exception.
                    removeOwner.IsEnabled = false;
                    try
                    {
                        if (previewRemoval)
                        {
                            if (TopLevel.GetTopLevel(this) is Window window)
                            {
                                var accepted = await new CommerceConfirmWindow(
                                    "Preview: Remove Owner access?",
                                    $"Account: {user.Username}\nSteam ID: {user.SteamId}\n\n" +
                                    "In the released update, this changes the account to Player and removes Owner Hub, Admin Hub and server-control access. Skins, coins and dinosaurs remain.\n\n" +
                                    "PREVIEW ONLY: confirming here will not change this account.").ShowDialog<bool>(window);
                                StatusText.Text = accepted
                                    ? "Preview complete. No access was changed; Marlow remains an Owner."
                                    : "Preview cancelled. No access was changed.";
                            }
                            return;
                        }
                        // Because this user's role is Owner, ChangeRoleAsync shows its own Remove
                        // Owner confirmation before sending the Player role.
                        await ChangeRoleAsync(vm, user, UserRole.Player);
                    }
                    finally { removeOwner.IsEnabled = true; }
                };
                actions.Children.Add(removeOwner);
            }
        }


        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Children.Add(identity);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return CreateBorder(row);
    }

    /// <summary>
    /// Wraps every row from both lists in the same padded, rounded, dim gray frame.
    /// </summary>
    private static Border CreateBorder(Control child) => new()
    {
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(8),
        BorderThickness = new Thickness(1),
        BorderBrush = Brushes.DimGray,
        Child = child
    };


    /// <summary>
    /// Any change away from Owner needs CanChangeRole, a Window host and a confirmed dialog;
    /// failing any of these returns without touching the status. Other role changes go straight to
    /// the API.
    /// </summary>
    private async Task ChangeRoleAsync(OwnerManagementViewModel vm, OwnerSteamUserRecord user, UserRole role)
    {
        if (user.Role == UserRole.Owner)
        {
            if (!user.CanChangeRole || TopLevel.GetTopLevel(this) is not Window window)
                return;
            var accepted = await new CommerceConfirmWindow(
                "Remove Owner access?",
                $"Account: {user.Username}\nSteam ID: {user.SteamId}\n\n" +
                "This changes the account to Player and removes Owner Hub, Admin Hub and server-control access. Their skins, coins and stored dinosaurs remain. This does not remove separate VPS or hosting access.")
                .ShowDialog<bool>(window);
            if (!accepted)
                return;
        }
        StatusText.Text = $"Updating {user.Username}...";
        var updated = await vm.Api.UpdateOwnerUserRoleAsync(user.SteamId, role);
        // The API result is a plain bool, so a failure carries no detail. On success the reloads
        // below replace this text with the user-count message.
        StatusText.Text = updated
            ? "Role updated. Previous privileged sessions can no longer authorize requests."
            : "Role update failed.";

        if (updated)
        {
            // Both lists are rebuilt because a role change can add an account to, or remove it
            // from, the Admin Skin picker.
            await ReloadAsync();
            await ReloadAdminSkinsAsync();
        }
    }
}
