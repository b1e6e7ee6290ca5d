using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using IsleCompanion.ViewModels;

// CollectionView · userControl
namespace IsleCompanion.Views
{
    public partial class CollectionView : UserControl
    {
        // three-column, left-aligned panel for the collection items
        private static readonly ITemplate<Panel?> CollectionItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid
        {
            Columns = 3,
            HorizontalAlignment = HorizontalAlignment.Left
        });

        // constructor
        public CollectionView()
        {
            // loads the controls declared in the axaml file; it must run first, since generated
            // fields for named controls stay null until it has.
            InitializeComponent();
        }

    } // end of class

} // end of namespace
