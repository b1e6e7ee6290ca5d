using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;

namespace IsleCompanion.Controls;

/// <summary>
/// One Admin-skin row in the owner's assignment list (data context: an OwnerAdminSkinRecord):
/// the skin's name, then the admin it is assigned to.
/// </summary>
public sealed class SkinListItemView : UserControl
{
    public SkinListItemView()
    {
        var name = new TextBlock { FontWeight = Avalonia.Media.FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Skin.Name"));
        var assignee = new TextBlock { Opacity = 0.7 };
        assignee.Bind(TextBlock.TextProperty, new Binding("AssignedAdminUsername")
        {
            Converter = new FuncValueConverter<string?, string>(admin => string.IsNullOrEmpty(admin) ? "Unassigned" : $"Assigned to {admin}")
        });
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { name, assignee } };
    }
}
