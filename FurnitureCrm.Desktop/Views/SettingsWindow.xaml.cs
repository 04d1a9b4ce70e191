using System.Windows;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _viewModel;

    public SettingsWindow(LocalBackupCoordinator coordinator, ApiService apiService, bool isAdmin)
    {
        InitializeComponent();

        // The company / departments / roles tabs reuse the standalone view models
        // unchanged — only their host window is different.
        _viewModel = new SettingsViewModel(coordinator)
        {
            Company = new CompanySettingsViewModel(apiService, isAdmin),
            Departments = new DepartmentsSettingsViewModel(apiService, isAdmin),
            Roles = isAdmin ? new RolesSettingsViewModel(apiService) : null
        };
        DataContext = _viewModel;

        // The view model asks for closing through this event.
        _viewModel.CloseRequested += (_, _) => Close();
        // Detach runs however the window closes, from the view model or from the title bar.
        // Non-admins get null Roles, so their Roles tab is hidden (ShowRolesTab).
        Closed += (_, _) => _viewModel.Detach();
    }
}
