using Avalonia.Controls;

namespace IsleCompanion.Views;

// Small post-upgrade window: the new version plus the release notes.
public partial class PatchNotesWindow : Window
{
    public PatchNotesWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent runs before VersionHeading
    /// and NotesText are used.
    /// </summary>
    public PatchNotesWindow(string version, string notes) : this()
    {
        VersionHeading.Text = $"Evolution Companion v{version}";
        NotesText.Text = notes;
    }

    /// <summary>
    /// Bound in XAML; the button is also IsCancel and IsDefault, so Enter and Escape close too.
    /// </summary>
    private void Dismiss_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
