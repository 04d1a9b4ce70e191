using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.Services;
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

/// <summary>
/// Department code → name from the department catalog ("all" → «Все», "management" →
/// «Управление»). Used by the employee list and the employee editor.
/// </summary>
public sealed class DepartmentNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        DepartmentCatalog.Instance.NameOf(value as string ?? "");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>
/// Role code → role name from the roles loaded by AccessControl.
/// </summary>
public sealed class RoleNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        AccessControl.Instance.RoleName(value as string ?? "");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
