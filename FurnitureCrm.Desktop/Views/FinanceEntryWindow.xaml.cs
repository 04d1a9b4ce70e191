/*
 * A dialog for one new finance entry. The mode tells the view model whether this is a payment, an
 * expense or a salary accrual. Saved sets DialogResult to true and Cancelled sets it to false, and
 * both close the window.
 */
using System.Windows;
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
