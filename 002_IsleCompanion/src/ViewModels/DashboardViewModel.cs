/*
 * Empty view model for the dashboard view; it holds no state or logic.
 */
namespace IsleCompanion.ViewModels
{
    public class DashboardViewModel : ViewModelBase
    {
        public DashboardViewModel()
        {
        }
    }
}
