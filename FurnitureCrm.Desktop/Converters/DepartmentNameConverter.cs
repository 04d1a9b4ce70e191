using System.Globalization;
using System.Windows.Data;
using FurnitureCrm.Desktop.Services;

namespace FurnitureCrm.Desktop.Converters;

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
