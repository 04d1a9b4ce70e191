using System.Globalization;
using System.Windows.Data;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.Converters;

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
