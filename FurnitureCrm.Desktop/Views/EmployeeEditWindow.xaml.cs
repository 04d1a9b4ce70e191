using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Создание (existing = null) и редактирование сотрудника.
/// </summary>
public partial class EmployeeEditWindow : Window
{
    private readonly EmployeeEditViewModel _viewModel;

    public EmployeeEditWindow(ApiService apiService, EmployeeOut? existing = null)
    {
        InitializeComponent();
        _viewModel = new EmployeeEditViewModel(apiService, existing);
        DataContext = _viewModel;

        _viewModel.Saved += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        _viewModel.Cancelled += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so every change is copied to the view model here.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordBox.Password;
    }
}
