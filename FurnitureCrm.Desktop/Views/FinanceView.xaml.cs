using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class FinanceView : UserControl
{
    public FinanceView(ApiService apiService, bool isAdmin)
    {
        InitializeComponent();
        // isAdmin comes from the "finance.manage" permission; without it the view stays read-only.
        DataContext = new FinanceViewModel(apiService, isAdmin);
    }
}
