using System.Windows;
using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class AuditView : UserControl
{
    private readonly AuditViewModel _viewModel;

    public AuditView(ApiService apiService)
    {
        InitializeComponent();
        _viewModel = new AuditViewModel(apiService);
        DataContext = _viewModel;
    }

    /// <summary>
    /// The view model has no command to drop the employee filter, so the button clears the
    /// selection here; a null employee means all employees.
    /// </summary>
    private void OnClearEmployeeClick(object sender, RoutedEventArgs e)
    {
        _viewModel.SelectedEmployee = null;
    }
}
