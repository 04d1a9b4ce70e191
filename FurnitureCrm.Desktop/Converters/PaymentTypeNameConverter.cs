using System.Globalization;
using System.Windows.Data;

namespace FurnitureCrm.Desktop.Converters;

/// <summary>
/// Payment type code → label. The codes are the fixed ones of
/// FinanceEntryViewModel.PaymentTypeOptions; an unknown code is shown as it is.
/// </summary>
public sealed class PaymentTypeNameConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value switch
        {
            "cash" => "Наличные",
            "card" => "Карта",
            "transfer" => "Перевод",
            "prepayment" => "Предоплата",
            "final" => "Окончательный расчёт",
            _ => value ?? ""
        };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
