/*
 * An employees list view whose code only creates an EmployeesViewModel over the given ApiService
 * and makes it the data context.
 */
using System.Windows.Controls;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class EmployeesView : UserControl
{
    public EmployeesView(ApiService apiService)
    {
        InitializeComponent();
        DataContext = new EmployeesViewModel(apiService);
    }
}
