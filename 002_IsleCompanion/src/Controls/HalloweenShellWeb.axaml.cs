/*
 * A user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace IsleCompanion.Controls;

public partial class HalloweenShellWeb : UserControl
{
    public HalloweenShellWeb() { InitializeComponent(); }
}
