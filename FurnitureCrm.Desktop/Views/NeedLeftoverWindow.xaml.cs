/*
 * Wraps the leftover view model for one stock need in a modal dialog. Saved stores the leftover
 * result and closes with a true dialog result, while Cancelled closes with false and leaves Result
 * null.
 */
using System.Windows;
using FurnitureCrm.Core.Models;
using FurnitureCrm.Core.Services;
using FurnitureCrm.Desktop.ViewModels;

namespace FurnitureCrm.Desktop.Views;

public partial class NeedLeftoverWindow : Window
{
    public StockNeedLeftoverResult? Result { get; private set; }

    public NeedLeftoverWindow(ApiService apiService, StockNeed need)
    {
        InitializeComponent();

        var vm = new NeedLeftoverViewModel(apiService, need);
        DataContext = vm;

        vm.Saved += (_, result) =>
        {
            Result = result;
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
