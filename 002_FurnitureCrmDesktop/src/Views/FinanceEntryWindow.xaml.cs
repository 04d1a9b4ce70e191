using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

/// <summary>
/// Новая оплата, новый расход или начисление зарплаты — по режиму.
/// </summary>
public partial class FinanceEntryWindow : Window
{
    public FinanceEntryWindow(ApiService apiService, FinanceEntryMode mode)
    {
        InitializeComponent();
        var vm = new FinanceEntryViewModel(apiService, mode);
        DataContext = vm;

        vm.Saved += (_, _) =>
        {
            DialogResult = true;
            Close();
        };
        vm.Cancelled += (_, _) =>
        {
            DialogResult = false;
            Close();
        };
    }
}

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
